using Shared.Data.Entities;

namespace Shared.Common.Models;

public class CustomerAddressModel : EntityModel<CustomerAddress>
{
    public CustomerAddressModel()
    {
    }

    public CustomerAddressModel(CustomerAddress customerAddress) : base(customerAddress)
    {
    }
}

using Shared.Data.Entities;

namespace Shared.Common.Models;

public class CustomerModel : EntityModel<Customer>
{
    public CustomerModel()
    {
    }

    public CustomerModel(Customer customer) : base(customer)
    {
    }
}

/*
 * Address kinds for a customer; ShippingAddress is a second name with Shipping's value.
 */
namespace Shared.Data.Enums;

public enum CustomerAddressTypeCode
{
    Fiscal,
    Shipping,
    ShippingAddress = Shipping,
}

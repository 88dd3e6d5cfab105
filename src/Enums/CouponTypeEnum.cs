/*
 * Coupon kinds sent with stream recognition results as camelCase strings.
 */
namespace PrintSharp.Enums;

public enum CouponTypeEnum
{
    Sport = 1,
    Lottery = 2
}

/*
 * Maps each ZenratorCompany value to the exact string used on the wire; any value outside the
 * three named members, such as a cast integer, throws ArgumentOutOfRangeException.
 */
using System;

namespace ZENRATOR.Qlm.PublicClient.Auth;

internal static class ZenratorCompanyExtensions
{
    /// <summary>Wire-shape spelling of the company name.</summary>
    public static string ToWire(this ZenratorCompany company) => company switch
    {
        ZenratorCompany.Zenrator    => "ZENRATOR",
        ZenratorCompany.Css    => "CSS",
        ZenratorCompany.SyroTo => "SyroTo",
        _ => throw new ArgumentOutOfRangeException(nameof(company), company, "Unknown ZENRATOR company."),
    };
}

/*
 * Supplies a state data format for Alipay options when none was set, so AlipayHandler can protect
 * and unprotect state. The protector's purposes combine the handler type, scheme name and "v1", so
 * other schemes' state fails to unprotect.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace BrinoRex.DeployCenter.Web;

public sealed class AlipayPostConfigureOptions : IPostConfigureOptions<AlipayOptions> {
    private readonly IDataProtectionProvider _dp;

    public AlipayPostConfigureOptions(IDataProtectionProvider dp) {
        _dp = dp;
    }

    public void PostConfigure(string? name, AlipayOptions options) {
        if (options.StateDataFormat != null) {
            return;
        }

        IDataProtector protector = _dp.CreateProtector(
            typeof(AlipayHandler).FullName ?? "BrinoRex.DeployCenter.Web.AlipayHandler",
            name ?? "Alipay",
            "v1");

        options.StateDataFormat = new PropertiesDataFormat(protector);
    }
}

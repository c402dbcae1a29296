/*
 * Guards two sets of shared constants. Each listed COM interface must carry the GUID declared for
 * it in ComGuids, and both version strings must be the major, minor, build and patch numbers
 * joined in that order, once with dots and once with underscores.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Common.Definitions;
using Xunit;

public class DefinitionsTests
{
    [Fact]
    public void ComInterfacesBindToTheirComGuids()
    {
        Assert.Equal(new Guid(ComGuids.UUID_STRING_IMFManagedReport), typeof(IMFManagedReport).GUID);
        Assert.Equal(new Guid(ComGuids.UUID_STRING_IMFSSRSParamDataSource), typeof(IMFSSRSDataSource).GUID);
    }

    [Fact]
    public void VersionStringsJoinTheFourNumbers()
    {
        var parts = new[] { VersionInfo.M_MAJOR_VERSION, VersionInfo.M_MINOR_VERSION, VersionInfo.M_BUILD_NUMBER, VersionInfo.M_PATCH_NUMBER };
        Assert.Equal(string.Join(".", parts), VersionInfo.M_VERSION_STRING);
        Assert.Equal(string.Join("_", parts), VersionInfo.M_VERSION_STRING_WITH_UNDERSCORES);
    }
}

using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class TesterListTests
{
    private const string Vendor = "SOFTWARE\\Drew Technologies, Inc.";

    [Fact]
    public void ListsOnlyTheTestersWhoseKeysExist()
    {
        Registry.LocalMachine.DeleteSubKeyTree(Vendor, false);
        Assert.Empty(new DiagnosticRunner().CollectAvailableIds());

        Registry.LocalMachine.CreateSubKey(Vendor + "\\IM_DA_net8").Close();
        try
        {
            List<int> ids = new DiagnosticRunner().CollectAvailableIds();
            Assert.Equal(new[] { 1 }, ids);
            Assert.Equal("DA DAD (IMClean-GEN4-Tester)", TesterRegistry.Testers[ids.Single()].Name);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(Vendor, false);
        }
    }
}

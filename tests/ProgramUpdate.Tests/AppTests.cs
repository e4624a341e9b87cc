/*
 * Checks that App.GetApp reads semicolon-separated "key: value" pairs in any order, trims the
 * spaces around each value, and leaves absent fields null.
 */
using ProgramUpdate.Models;
using Xunit;

namespace ProgramUpdate.Tests
{
    public class AppTests
    {
        [Fact]
        public void GetApp_ReadsTrimmedFieldsInAnyOrderAndLeavesMissingOnesEmpty()
        {
            App app = App.GetApp("VersionCode: 12 ;NewName:  Yeni Ad ; Program:a.exe;");
            Assert.Equal("a.exe", app.AppExe);
            Assert.Equal("Yeni Ad", app.NewName);
            Assert.Equal(12, app.Version);

            // Only the version is given here, so the program and new-name fields must stay null.
            app = App.GetApp("VersionCode: 3;");
            Assert.Null(app.AppExe);
            Assert.Null(app.NewName);
            Assert.Equal(3, app.Version);
        }
    }
}

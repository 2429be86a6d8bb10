using BravaLor.Datasource2;
using RUCS2017DatasourceBullhorn;
using System;
using Xunit;

namespace RUCS2017DatasourceBullhorn.Tests
{
    // One class: the tests share the plug-in's registry key.
    public class TDatasourceBullhornTests
    {
        private static TDatasourceBullhorn CreateDatasource()
        {
            return new TDatasourceBullhorn { IntegrationGuid = Guid.NewGuid().ToString() };
        }

        [Fact]
        public void InitializeRejectsSettingsWithoutTokens()
        {
            var error = Assert.Throws<ArgumentException>(() => CreateDatasource().Initialize("null", true));
            Assert.Equal("Invalid Bullhorn settings.", error.Message);

            var missing = Assert.Throws<ArgumentNullException>(() => CreateDatasource().Initialize("{}", true));
            Assert.Equal("RefreshToken", missing.ParamName);
        }
    }
}

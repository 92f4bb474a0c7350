/*
 * Checks how LdEnvironment turns a command-line array into named values, numbers, flags and
 * service toggles, and that the environment registered once for the whole run is the one SimpleIoc
 * hands out and LDEnvironmentLegacy reads.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class LdEnvironmentTests
    {
        [Fact]
        public void CommandLineSetsNamedArgumentsFlagsAndToggles()
        {
            // The first element is a path and is not an option. One element holds two toggles
            // split by a space, one joins a name and value with a comma and a second option with a
            // pipe, and the last name has no value.
            var env = new LdEnvironment(new NoOpFileSystemHelper(), null, new[]
            {
                "/opt/app/G4", "--ConnectionServerName", "MyConn", "--fileUploadRetries", "7",
                "--enableMyConn --disableMyConn", "--enableLDAutomationService", "-Debug",
                "--hldPath,/opt/hld|--skipPreboot", "--fileUploadBlockSize"
            });

            Assert.Equal("MyConn", env.ConnectionServiceName);
            Assert.Equal("LDAutomationService", env.AutomationServiceName);
            // The value "7" after --fileUploadRetries is parsed as an unsigned number, while the
            // bare --fileUploadBlockSize at the end of the array leaves its value at 0.
            Assert.Equal(7u, env.FileUploadRetries);
            Assert.Equal(0u, env.FileUploadBlockSize);
            Assert.Equal("/opt/hld", env.GetNamedArgument(NamedCommandLineArg.HldPath));
            Assert.Equal("", env.GetNamedArgument(NamedCommandLineArg.HldResourcePath));
            // Both toggles for MyConn sit in one element, and the expected result is Disable, the
            // later of the two.
            Assert.Equal(ServiceToggle.Disable, env.EnableConnService);
            Assert.Equal(ServiceToggle.Enable, env.EnableAutomationService);
            Assert.True(env.Debug && env.SkipPreBoot);
            Assert.False(env.LoadLocal || env.FinalizeInstall || env.ShowRecalcSection);
            // With null helpers and no arguments the connection toggle reads as 0.
            Assert.Equal(0, (int)new LdEnvironment(null, null, new string[0]).EnableConnService);

            // SharedEnvironment.Registered registers on first use, so the legacy values below come
            // from its arguments ("SharedConn", disabled) and not from the environment built in
            // this test.
            Assert.Same(SharedEnvironment.Registered, SimpleIoc.Default.GetInstance<ILdEnvironment>());
            Assert.Equal("SharedConn", LDEnvironmentLegacy.ConnectionServiceName);
            Assert.Equal(ServiceToggle.Disable, LDEnvironmentLegacy.EnableConnService);
        }
    }
}

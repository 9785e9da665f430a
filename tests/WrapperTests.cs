/*
 * Two xUnit facts check the native-backed wrapper types: one caps unmanaged struct sizes, the
 * other covers construction, value reads, element wrapping and repeated disposal.
 */
using System;
using CoreLibraryWrapper;
using TMMCLICore;
using Xunit;

namespace TMMCLIPowerShell.Tests
{
    public class WrapperTests
    {
        [Fact]
        public unsafe void NativeTypesFitTheBlocksTheirWrappersAllocate()
        {
            // Each assertion caps a struct's unmanaged size in bytes, and any struct over its cap
            // fails the fact.
            Assert.True(sizeof(CLIData) <= 32);
            Assert.True(sizeof(CLIDataInteger) <= 36);
            Assert.True(sizeof(CLIDataBoolean) <= 36);
            Assert.True(sizeof(CLIDataString) <= 60);
            Assert.True(sizeof(CLIDataDateTime) <= 60);
            Assert.True(sizeof(CLIDataVector) <= 56);
            Assert.True(sizeof(CLIDataArray) <= 56);
        }


        [Fact]
        public unsafe void WrappersHoldTheirValuesAndDisposeReleasesThemOnce()
        {
            var integer = new CLIDataIntegerWrapper(42);
            Assert.Equal(42, integer.getValue());
            Assert.True(new CLIDataBooleanWrapper(1).getValue());
            Assert.Equal(string.Empty, new CLIDataStringWrapper().getValue());
            Assert.Equal(default(DateTime), new CLIDataDateTimeWrapper().getValue());
            Assert.Equal(0, new CLIDataArrayWrapper().size());
            // The first Dispose must null cliData, and the second call must return without
            // throwing for the fact to pass.
            integer.Dispose();
            Assert.True(integer.cliData == null);
            integer.Dispose();

            var vector = new CLIDataVectorWrapper();
            ((CLIDataVector*)vector.cliData)->push_back((CLIData*)CLIData.New<CLIDataString>()->ValueConstructor("item"));
            Assert.Equal("item", Assert.IsType<CLIDataStringWrapper>(vector.at(0)).getValue());
            vector.Dispose();
            Assert.True(vector.cliData == null);

            var command = new CLICommandWrapper("get-help");
            // An entry pushed with the flag true is found by find only when asked with true;
            // asking with false returns null.
            command.push_back("__internal_pwd", "/tmp", true);
            Assert.Equal("/tmp", command.cliCommand->find("__internal_pwd", true));
            Assert.Null(command.cliCommand->find("__internal_pwd", false));
            command.Dispose();
            Assert.True(command.cliCommand == null);
            command.Dispose();
        }
    }
}

using FileServerSuite.Tests.User;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("FileServerSuite.Tests.SuiteTestFramework", "FileServerSuite.Tests")]

namespace FileServerSuite.Tests
{
    // Points the test run at its own registry folder before any test runs: Mono picks the registry's folder on its
    // first use, and the servers the tests start must share the run's ticket key.
    public class SuiteTestFramework : XunitTestFramework
    {
        public SuiteTestFramework(IMessageSink messageSink) : base(messageSink)
        {
            CoreTestEnvironment.Init();
        }
    }
}

/*
 * Runs the program against a fake WMI repository and checks its exit code and the
 * sqlserverinstances.txt it writes. Provider and Engine build repository lines in the stub's
 * namespace|Class|Property=value format. Run writes them to a file in a per-test temp directory,
 * points WMI_REPOSITORY at it, makes that directory current, calls Program.EnumerateSQLInstances
 * and returns Environment.ExitCode. Dispose undoes all three process-wide changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ExpressDetection.Tests
{
    // WMI_REPOSITORY, the current directory and the exit code belong to the whole process, so
    // every test that runs the program stays in this class.
    public class ProgramTests : IDisposable
    {
        private const string SqlServer = @"root\Microsoft\SqlServer";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty directory.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Saved because Run changes the current directory and Dispose must restore it.
        /// </summary>
        private readonly string startDirectory = Environment.CurrentDirectory;

        public void Dispose()
        {
            // Reset so that each test starts with an exit code of 0.
            Environment.ExitCode = 0;
            // Leaves the temp directory before it is deleted on the next lines.
            Environment.CurrentDirectory = startDirectory;
            // Null removes the variable, so the stub sees an empty repository again.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Directory.Delete(directory, true);
        }

        // The rows of one engine service in a provider namespace below root\Microsoft\SqlServer.
        private static IEnumerable<string> Engine(string provider, string serviceName, string sku, string version)
        {
            // For provider ComputerManagement10 and service MSSQLSERVER, each row begins
            // root\Microsoft\SqlServer\ComputerManagement10|SqlServiceAdvancedProperty|ServiceName=MSSQLSERVER|SQLServiceType=1|PropertyName=,
            // and the three rows add the INSTANCEID, VERSION and SKUNAME values.
            string row = SqlServer + @"\" + provider + "|SqlServiceAdvancedProperty|ServiceName=" + serviceName + "|SQLServiceType=1|PropertyName=";
            return new[] { row + "INSTANCEID|PropertyStrValue=MSSQL.1", row + "VERSION|PropertyStrValue=" + version, row + "SKUNAME|PropertyStrValue=" + sku };
        }

        private static IEnumerable<string> Provider(string provider)
        {
            // A __namespace row in the parent namespace naming the provider, so
            // root\Microsoft\SqlServer itself exists for the stub.
            return new[] { SqlServer + "|__namespace|Name=" + provider };
        }

        // Runs the program on the repository and returns its exit code.
        private int Run(IEnumerable<string> repository)
        {
            string file = Path.Combine(directory, "repository.txt");
            File.WriteAllLines(file, repository);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
            // sqlserverinstances.txt is read from here afterwards, so the program is expected to
            // write it in the current directory.
            Environment.CurrentDirectory = directory;
            Program.EnumerateSQLInstances();
            return Environment.ExitCode;
        }

        private string[] Instances()
        {
            return File.ReadAllLines(Path.Combine(directory, "sqlserverinstances.txt"));
        }

        /// <summary>
        /// Both providers give 12008 (version 10), only ComputerManagement gives 12005 (version 9),
        /// and unknown or no providers give -1 with no output file. The empty string splits to no
        /// providers, leaving an empty repository file.
        /// </summary>
        [Theory]
        [InlineData("ComputerManagement,ComputerManagement10", 12008)]
        [InlineData("ComputerManagement", 12005)]
        [InlineData("Other", -1)]
        [InlineData("", -1)]
        public void UsesTheNewestProviderOrReportsNone(string providers, int exitCode)
        {
            // DORRILIXDATA's version tells which provider answered.
            IEnumerable<string> repository = providers.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(p => Provider(p).Concat(Engine(p, "MSSQL$DORRILIXDATA", "Express Edition",
                    p == "ComputerManagement10" ? "10.0.1600.22" : "9.00.1399.06")));

            Assert.Equal(exitCode, Run(repository));
            Assert.Equal(exitCode != -1, File.Exists(Path.Combine(directory, "sqlserverinstances.txt")));
        }

        [Fact]
        public void ListsEveryEngineInstance()
        {
            // The expected lines have the form name, two spaces, then (sku  version), with the
            // MSSQL$ prefix dropped.
            Run(Provider("ComputerManagement10")
                .Concat(Engine("ComputerManagement10", "MSSQLSERVER", "Standard Edition", "9.00.4035.00"))
                .Concat(Engine("ComputerManagement10", "MSSQL$SQLEXPRESS", "Express Edition", "10.0.1600.22")));

            Assert.Equal(new[] { "MSSQLSERVER  (Standard Edition  9.00.4035.00)", "SQLEXPRESS  (Express Edition  10.0.1600.22)" }, Instances());
        }

        /// <summary>
        /// Standard Edition gives 2005, matching is case-insensitive, another instance alone gives
        /// -101, and no engine at all gives -100.
        /// </summary>
        [Theory]
        [InlineData("MSSQL$DORRILIXDATA", "Express Edition", "10.0.1600.22", 12008)]
        [InlineData("MSSQL$DORRILIXDATA", "Standard Edition", "9.00.1399.06", 2005)]
        [InlineData("MSSQL$dorrilixdata", "express edition", "10.0.1600.22", 12008)]
        [InlineData("MSSQL$SQLEXPRESS", "Express Edition", "10.0.1600.22", -101)]
        [InlineData(null, null, null, -100)]
        public void ExitCodeTellsDorrilixDataVersionAndEdition(string serviceName, string sku, string version, int exitCode)
        {
            // The Agent service (type 2) keeps the provider's namespace in the repository.
            IEnumerable<string> repository = Provider("ComputerManagement10").Append(
                SqlServer + @"\ComputerManagement10|SqlServiceAdvancedProperty|ServiceName=SQLAgent$X|SQLServiceType=2|PropertyName=INSTANCEID|PropertyStrValue=MSSQL.1");
            if (serviceName != null)
                repository = repository.Concat(Engine("ComputerManagement10", serviceName, sku, version));

            Assert.Equal(exitCode, Run(repository));
        }

        /// <summary>
        /// Only an MSSQL$ prefix is removed; other names come back unchanged.
        /// </summary>
        [Theory]
        [InlineData("MSSQLSERVER", "MSSQLSERVER")]
        [InlineData("MSSQL$SQLEXPRESS", "SQLEXPRESS")]
        [InlineData("SQLEXPRESS", "SQLEXPRESS")]
        [InlineData("", "")]
        public void InstanceNameComesFromServiceName(string serviceName, string instanceName)
        {
            Assert.Equal(instanceName, Program.GetInstanceNameFromServiceName(serviceName));
        }

        [Fact]
        public void QuotesAndBackslashesInServiceNameAreEscaped()
        {
            // The stub's query pattern accepts a quote inside a quoted value only as \' and
            // unescapes \x. If the program matches on this name in a quoted value, it must escape
            // both characters for the row to be found.
            Run(Provider("ComputerManagement10").Concat(Engine("ComputerManagement10", @"MSSQL$O'x\y", "Express Edition", "10.0.1600.22")));

            Assert.Equal(new[] { @"O'x\y  (Express Edition  10.0.1600.22)" }, Instances());
        }
    }
}

/*
 * Runs Main by reflection against an unreachable server and searches its shared log, checks
 * Decrypt on valid, empty, non-Base64 and undecryptable input, and checks LogRoller's line format
 * and rolling in a fresh temporary folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace SQLCDCIDLoader.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void MainLogsStartAndConnectionErrorWhenServerIsAbsent()
        {
            string _logfile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\SQLCDCApp\sqlcdcapp_log.log";
            string _jobid = Guid.NewGuid().ToString();
            // Main is non-public, so it is found by reflection through the assembly that holds
            // Crypto.
            MethodInfo _main = typeof(Crypto.Crypto).Assembly.GetType("SQLCDCIDLoader.Program")
                                   .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            // Nothing is expected to listen on port 1 of localhost, so the run should log a
            // SqlException.
            _main.Invoke(null, new object[] { new[] { _jobid, "localhost,1", "sa", "mdH3TIIqLmQ=" } });

            string _log = File.ReadAllText(_logfile);
            // The log is shared across runs, so the search starts at this run's GUID and an older
            // exception cannot satisfy the check.
            int _start = _log.IndexOf("Incremental load initiated by SQLJobID " + _jobid);
            Assert.True(_start >= 0);
            Assert.Contains("System.Data.SqlClient.SqlException", _log.Substring(_start));
        }

        [Fact]
        public void DecryptReadsOpensslPasswordsAndRejectsOtherText()
        {
            // printf '%s' 'P@ss' | openssl enc -des-ede-ecb -K <md5 of the key> -a, as in README.md
            Assert.Equal("P@ss", Crypto.Crypto.Decrypt("mdH3TIIqLmQ=", true));
            // Empty Base64 decodes to no bytes, which Decrypt returns as "" before touching the
            // key.
            Assert.Equal("", Crypto.Crypto.Decrypt("", true));
            Assert.Throws<FormatException>(() => Crypto.Crypto.Decrypt("not base64!", true));
            Assert.ThrowsAny<CryptographicException>(() => Crypto.Crypto.Decrypt("AAAAAAAAAAA=", true));
        }

        [Fact]
        public void LogRollerAppendsEntriesAndRollsALargeFile()
        {
            string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(_dir);
            string _logfile = Path.Combine(_dir, "sqlcdcapp_log.log");
            LogRoller.LogRoller _log = new LogRoller.LogRoller(_logfile);

            _log.LogMessage("first");
            _log.LogException(new InvalidOperationException("broken"));
            string[] _lines = File.ReadAllLines(_logfile);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} first$", _lines[0]);
            Assert.Contains("System.InvalidOperationException: broken", _lines[1]);

            using (FileStream _fs = File.OpenWrite(_logfile))
            {
                // One byte over the limit, since rolling needs Length strictly greater than
                // MaxLogSize.
                _fs.SetLength(LogRoller.LogRoller.MaxLogSize + 1);
            }
            _log.LogMessage("after roll");

            Assert.EndsWith(" after roll", File.ReadAllLines(_logfile)[0]);
            string[] _rolled = Directory.GetFiles(_dir, "sqlcdcapp_log_*.log");
            Assert.Single(_rolled);
            // The rolled file is moved, not truncated, so it keeps its full size.
            Assert.Equal(LogRoller.LogRoller.MaxLogSize + 1, new FileInfo(_rolled[0]).Length);
            Directory.Delete(_dir, true);
        }
    }
}

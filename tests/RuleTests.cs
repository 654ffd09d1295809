/*
 * Checks the parsing and storage rules the jobs depend on, with no socket involved: command text
 * parsing, multiline reply framing, loading and merging signal files, and reading from a file or a
 * URL. Each test builds its own objects and temporary files, so the tests share no state and can
 * run in any order.
 */
using System;
using System.IO;
using ObvaRo.IR;
using Xunit;

namespace ObvaRo.BrimeFen.Tests
{
    /// <summary>The rules that the jobs rest on, where a socket adds nothing.</summary>
    public class RuleTests
    {
        [Fact]
        public void CommandSource_TakesCurlyQuotesAndKeysInAnyCase()
        {
            var source = new CommandSource(0, 1);
            Command parsed = null;
            source.NewCommand += command => { parsed = command; return new ReturnMessage("OK"); };
            // The parser must accept curly quotes and keys in mixed case, and the reply text comes
            // back with a newline appended.
            Assert.Equal("OK\n", source.ProcessMessage("NAME=“usb1” Dataset=“TV” signal=\"Power\" output=\"2-3:9\"", null).Message);
            Assert.Equal("usb1", parsed.Name);
            // The output range "2-3:9" expands to one entry per output, 2:9 and 3:9.
            Assert.Equal("TV/Power on outputs 2:9,3:9", parsed.ToString());
        }

        [Fact]
        public void ReturnMessage_BlocksMustBeClosedAndNestedOnesAreClosedWhenAdded()
        {
            var outer = ReturnMessage.BeginMultilineMessage();
            outer.AddLine("a");
            // Reading Message before EndMultilineMessage throws.
            Assert.Throws<Exception>(() => outer.Message);
            var inner = ReturnMessage.BeginMultilineMessage();
            inner.AddLine("b");
            outer.AddMessage(inner);
            // The inner block gets closed when it is added, so it shows its own braces followed by
            // a blank line.
            Assert.Equal("{\na\n{\nb\n}\n\n}\n", outer.EndMultilineMessage().Message);
            // A single-line message cannot take extra lines.
            Assert.Throws<Exception>(() => new ReturnMessage("OK").AddLine("b"));
        }

        [Fact]
        public void SignalLoader_KeepsTheFirstDatasetAtStartAndReplacesSignalsOnMergeAndMergesIntoNoData()
        {
            var first = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Amp.txt");
            var second = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Amp.txt");
            File.WriteAllText(first, "Power 00008CA00102300000\n");
            File.WriteAllText(second, "Power 00009C400102300000\nLoud 00009C400102300000\n");
            var service = new SignalDbService();

            // Both files name the device Amp, so only the first file's signals are kept at start,
            // and device lookup ignores case.
            service.InitialLoadSignalsFromFiles(new[] { first, second });
            Assert.Equal(new[] { "Power" }, service.GetSignalNamesInDevice("amp"));
            Assert.Equal(36000, ((ModulatedSignal)service.GetSignal("Amp", "Power")).ModulationFreq);

            // A merge replaces the existing Power signal and adds Loud.
            service.LoadSignalsFromFile(second, false);
            Assert.Equal(new[] { "Power", "Loud" }, service.GetSignalNamesInDevice("Amp"));
            Assert.Equal(40000, ((ModulatedSignal)service.GetSignal("Amp", "power")).ModulationFreq);

            var empty = new SignalDbService();
            Assert.Null(empty.GetSignalNamesInDevice("Amp"));
            // Merging into an empty service creates the device.
            empty.LoadSignalsFromFile(second, false);
            Assert.Equal(new[] { "Power", "Loud" }, empty.GetSignalNamesInDevice("Amp"));
        }

        [Fact]
        public void IO_ReadsSchemesAsUrlsAndDrivePathsAsFiles()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "a\nb\n");
            Assert.Equal(new[] { "a", "b" }, IO.ReadFileOrUrl("file://" + file));
            // A drive path is read as a file, so a missing one raises FileNotFoundException rather
            // than a web error.
            Assert.Throws<FileNotFoundException>(() => IO.ReadFileOrUrl(@"C:\missing.cfg"));
        }
    }
}

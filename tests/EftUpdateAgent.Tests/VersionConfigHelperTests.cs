/*
 * Checks that VersionConfigHelper saves XML so the raw file text no longer contains the root
 * element name, yet reads it back as usable XML, and that reading plain XML throws. xUnit builds a
 * new instance per test, so each test gets its own temp file, which Dispose deletes.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace EftUpdateAgent.Tests
{
    public class VersionConfigHelperTests : IDisposable
    {
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void SavedConfigIsNotPlainTextAndReadsBackIntoTables()
        {
            string xml = "<Assembly><Files><File name=\"a.txt\" version=\"1\" /></Files>"
                + "<RunModel><ModelType name=\"Private\" /></RunModel>"
                + "<Server><ETaxServer url=\"http://127.0.0.1:1\" /></Server></Assembly>";
            VersionConfigHelper.SaveContentsAES(_file, new MemoryStream(Encoding.UTF8.GetBytes(xml)));

            // Only the raw text is checked for the root element name; no particular file format is
            // asserted.
            Assert.DoesNotContain("Assembly", File.ReadAllText(_file));
            DataSet dataSet = new DataSet();
            using (Stream stream = VersionConfigHelper.GetContentsAES(_file))
            {
                dataSet.ReadXml(stream);
            }
            // ReadXml infers one table per element name with attributes as columns, so the File
            // table's first row has name "a.txt".
            Assert.Equal("a.txt", dataSet.Tables["File"].Rows[0]["name"]);
            Assert.Equal("Private", dataSet.Tables["ModelType"].Rows[0]["name"]);
            Assert.Equal("http://127.0.0.1:1", dataSet.Tables["ETaxServer"].Rows[0]["url"]);
        }

        [Fact]
        public void FileThatIsNotSuchAConfigThrows()
        {
            File.WriteAllText(_file, "<Assembly><Files /></Assembly>");
            // ThrowsAny passes for any exception type, derived ones included.
            Assert.ThrowsAny<Exception>(() => VersionConfigHelper.GetContentsAES(_file));
        }
    }
}

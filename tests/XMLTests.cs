/*
 * These xUnit tests load a fixed sample document and check the tree it produces. They also check
 * the error messages for missing and malformed files, and that the tree survives a save and reload
 * in each encoding. xUnit creates a new instance for every test, so the constructor writes in.xml
 * into a fresh GUID-named temp folder. Dispose deletes that folder recursively, which keeps tests
 * from seeing each other's files. The Load helper builds an XML and loads a named file from that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LCARS_Terminal;
using Xunit;

namespace XMLTests
{
    public class XMLTests : IDisposable
    {
        /// <summary>
        /// The sample has one of each node kind the tests inspect: a declaration, two root
        /// attributes, a comment, a processing instruction, non-ASCII text, and a CDATA section
        /// whose content would be illegal as plain text.
        /// </summary>
        private const string Sample = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<config version=\"2\" lang=\"fr\">\n"
            + "  <!-- settings -->\n"
            + "  <?render fast?>\n"
            + "  <greeting>Café é</greeting>\n"
            + "  <script><![CDATA[a < b && c]]></script>\n"
            + "</config>\n";

        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public XMLTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "in.xml"), Sample);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private XML Load(string name)
        {
            var xml = new XML();
            xml.Load(Path.Combine(folder, name));
            return xml;
        }

        [Fact]
        public void LoadReadsTheWholeTree()
        {
            var root = Load("in.xml");
            // A finished load is expected to report Progress as exactly 1.0.
            Assert.Equal(1.0, root.Progress);
            Assert.Equal("config", root.Name);
            Assert.Equal(XML.Types.Node, root.Type);
            Assert.Null(root.Parent);
            Assert.Equal(2, root.AttributeCount);
            Assert.Equal("2", root.GetAttribute("version"));
            Assert.Equal("fr", root.GetAttribute("lang"));
            Assert.Null(root.GetAttribute("missing"));
            // Exactly four children are expected, so the indentation between them must not show up
            // as text nodes. A comment's name is expected to be comment, and a processing
            // instruction is named by its target.
            Assert.Equal(new[] { "comment", "render", "greeting", "script" }, root.ElementNames);
            Assert.Equal(XML.Types.Comment, root.GetElement(0).Type);
            Assert.Equal(" settings ", root.GetElement(0).Text);
            Assert.Equal(XML.Types.PI, root.GetElement(1).Type);
            Assert.Equal("fast", root.GetElement(1).Text);
            var greeting = root.GetElement(2);
            Assert.Same(root, greeting.Parent);
            Assert.Equal(1, greeting.ElementCount);
            Assert.Equal(XML.Types.Text, greeting.GetElement(0).Type);
            Assert.Equal("Café é", greeting.GetElement(0).Text);
            Assert.Same(greeting, greeting.GetElement(0).Parent);
            Assert.Equal(XML.Types.CData, root.GetElement(3).GetElement(0).Type);
            Assert.Equal("a < b && c", root.GetElement(3).GetElement(0).Text);
        }

        [Fact]
        public void LoadOfAMissingOrMalformedFileThrowsLibxmlMessage()
        {
            var missing = Path.Combine(folder, "missing.xml");
            // The missing-file message must contain the full path in quotes. The malformed case
            // checks the start of a parser message that names both tags and the line.
            Assert.Contains("failed to load external entity \"" + missing + "\"",
                Assert.ThrowsAny<Exception>(() => new XML().Load(missing)).Message);
            File.WriteAllText(Path.Combine(folder, "bad.xml"), "<a></b>");
            Assert.StartsWith("Opening and ending tag mismatch: a line 1 and b",
                Assert.ThrowsAny<Exception>(() => Load("bad.xml")).Message);
        }

        [Fact]
        public void SaveWritesTheChangedTreeBack()
        {
            var root = Load("in.xml");
            // Editing the root name and the greeting's text node, then reloading the saved file,
            // checks that the edits persist. It also checks that the untouched attributes,
            // comment, processing instruction and CDATA come back unchanged.
            root.Name = "settings";
            root.GetElement(2).GetElement(0).Text = "Bonjour";
            root.Save(Path.Combine(folder, "out.xml"), XML.Encoding.Utf8);
            var saved = Load("out.xml");
            Assert.Equal("settings", saved.Name);
            Assert.Equal("Bonjour", saved.GetElement(2).GetElement(0).Text);
            Assert.Equal("fr", saved.GetAttribute("lang"));
            Assert.Equal("2", saved.GetAttribute("version"));
            Assert.Equal(" settings ", saved.GetElement(0).Text);
            Assert.Equal("render", saved.GetElement(1).Name);
            Assert.Equal("fast", saved.GetElement(1).Text);
            Assert.Equal(XML.Types.CData, saved.GetElement(3).GetElement(0).Type);
            Assert.Equal("a < b && c", saved.GetElement(3).GetElement(0).Text);
        }

        [Fact]
        public void SaveWritesEachEncoding()
        {
            var root = Load("in.xml");
            // Each value is the name expected in the written declaration, and also the .NET
            // encoding used to read the file back.
            var encodingNames = new Dictionary<XML.Encoding, string>
            {
                { XML.Encoding.Utf8, "UTF-8" },
                { XML.Encoding.Utf16, "UTF-16" },
                { XML.Encoding.IsoLatin1, "ISO-8859-1" }
            };
            foreach (var encoding in encodingNames)
            {
                var path = Path.Combine(folder, encoding.Value + ".xml");
                root.Save(path, encoding.Key);
                // Reading with the declared encoding and finding the accented text literally shows
                // that the bytes really are in that encoding, not merely labelled so.
                var written = File.ReadAllText(path, System.Text.Encoding.GetEncoding(encoding.Value));
                Assert.Contains("encoding=\"" + encoding.Value + "\"", written);
                Assert.Contains("Café é", written);
                Assert.Equal("Café é", Load(encoding.Value + ".xml").GetElement(2).GetElement(0).Text);
            }
        }

        [Fact]
        public void SaveIntoAMissingFolderThrows()
        {
            var root = Load("in.xml");
            // The folder named none is never created, so Save is expected to throw rather than
            // create it.
            Assert.ThrowsAny<Exception>(() => root.Save(Path.Combine(folder, "none", "out.xml"), XML.Encoding.Utf8));
        }
    }
}

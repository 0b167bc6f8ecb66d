/*
 * Loads the XML file named first on the command line, prints its tree one node per line, and saves
 * it when an output file and encoding are given. Load, print and save share one try block, so any
 * failure prints its message to standard error and returns 1. Bad usage returns 2.
 */
using System;
using LCARS_Terminal;

namespace XMLExample
{
    /// <summary>
    /// Loads IN.xml, prints its tree one node a line, and with OUT.xml saves it there:
    /// IN.xml [OUT.xml Utf8|Utf16|IsoLatin1]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("usage: IN.xml [OUT.xml Utf8|Utf16|IsoLatin1]");
                return 2;
            }
            var xml = new XML();
            try
            {
                xml.Load(args[0]);
                Print(xml, 0);
                if (args.Length == 3)
                {
                    // Enum.Parse is case-sensitive here, so the encoding must match a member name
                    // exactly; an unknown name throws into the catch.
                    xml.Save(args[1], (XML.Encoding)Enum.Parse(typeof(XML.Encoding), args[2]));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message.TrimEnd());
                return 1;
            }
            return 0;
        }

        private static void Print(XML xml, int depth)
        {
            // Indent is two spaces per level, so depth 2 puts four spaces before type and name.
            var line = new string(' ', 2 * depth) + xml.Type + " " + xml.Name;
            if (xml.Text != null)
            {
                line += " \"" + xml.Text + "\"";
            }
            foreach (var name in xml.AttributeNames)
            {
                line += " " + name + "=\"" + xml.GetAttribute(name) + "\"";
            }
            Console.WriteLine(line);
            for (var index = 0; index < xml.ElementCount; index++)
            {
                Print(xml.GetElement(index), depth + 1);
            }
        }
    }
}

/*
 * Holds an XML tree as nested XML objects, each an element, processing instruction, text, comment
 * or CDATA node with a name, text, attributes and ordered children. Load parses a file with
 * libxml2 and hands the root to Read, which fills this object and recursively creates children,
 * and then it frees the native document. Save works the other way: Build creates native nodes
 * depth-first and libxml2 writes them out. Both methods keep the native document in docPtr for the
 * length of one call, and they collect every native string they allocate in a list that a finally
 * block frees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LCARS_Terminal
{
    public class XML
    {
        /// <summary>
        /// Each member's integer value indexes encodingNames, so adding or reordering a member
        /// needs the same change there.
        /// </summary>
        public enum Encoding
        {
            Utf8,
            Utf16,
            IsoLatin1
        }

        /// <summary>
        /// Read maps libxml2 node kinds onto these values and Build maps them back.
        /// </summary>
        public enum Types
        {
            Node,
            PI,
            Text,
            Comment,
            CData
        }

        /// <summary>
        /// Maps attribute name to value, both strings; Hashtable enumeration order, not document
        /// order, decides the order in which Build writes the attributes and AttributeNames lists
        /// them.
        /// </summary>
        private Hashtable attributes;

        private libxml.xmlDoc doc;

        /// <summary>
        /// Non-zero only while Load or Save runs; both reset it to IntPtr.Zero after xmlFreeDoc.
        /// </summary>
        private IntPtr docPtr;

        /// <summary>
        /// Children in document order, without blank text and without node kinds Read rejects.
        /// </summary>
        private List<XML> elements;

        /// <summary>
        /// libxml2's names of the Encoding values, in the enum's order.
        /// </summary>
        private static readonly string[] encodingNames = { "UTF-8", "UTF-16", "ISO-8859-1" };

        private string name;

        /// <summary>
        /// Where a node's next pointer lies, to walk siblings without marshalling each whole node.
        /// </summary>
        private static readonly int nextOffset = (int)Marshal.OffsetOf<libxml.xmlNode>("next");

        /// <summary>
        /// Set by Read on each child it creates, so it stays null on the top object.
        /// </summary>
        private XML parent;

        /// <summary>
        /// Fraction from 0 to 1 of the root's direct children read so far by Load.
        /// </summary>
        private double progress;

        private string text;

        private Types type;

        public XML()
        {
            attributes = new Hashtable();
            elements = new List<XML>();
        }

        public int AttributeCount
        {
            get { return attributes.Keys.Count; }
        }

        public List<string> AttributeNames
        {
            get
            {
                // Keys are copied in Hashtable enumeration order into an array sized by the
                // current count; the returned list is a copy, so editing it leaves the attributes
                // unchanged.
                var keys = new string[AttributeCount];
                attributes.Keys.CopyTo(keys, 0);
                return new List<string>(keys);
            }
        }

        public int ElementCount
        {
            get { return elements.Count; }
        }

        public List<string> ElementNames
        {
            get { return elements.ConvertAll(element => element.Name); }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public XML Parent
        {
            get { return parent; }
        }

        public double Progress
        {
            get { return progress; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public Types Type
        {
            get { return type; }
            set { type = value; }
        }

        public string GetAttribute(string name)
        {
            // An absent name yields null because the Hashtable indexer returns null for missing
            // keys; a null name throws ArgumentNullException.
            return (string)attributes[name];
        }

        public XML GetElement(int index)
        {
            // Index must lie from 0 to ElementCount - 1, otherwise List throws
            // ArgumentOutOfRangeException.
            return elements[index];
        }

        /// <summary>
        /// Reads the file's root element into this object, replacing what it held.
        /// </summary>
        public void Load(string filename)
        {
            // Reset so that a caller polling Progress during the load starts from zero.
            progress = 0;
            var buffers = new List<IntPtr>();
            try
            {
                docPtr = libxml.xmlParseFile(ToNative(filename, buffers));
            }
            finally
            {
                buffers.ForEach(Marshal.FreeHGlobal);
            }
            // A zero pointer means the parse failed, and libxml2's last recorded error supplies
            // the exception message.
            if (docPtr == IntPtr.Zero)
            {
                throw LastError();
            }
            try
            {
                // Read replaces name, text, attributes and children, and it reports progress
                // because root is true.
                Read(libxml.xmlDocGetRootElement(docPtr), true);
            }
            finally
            {
                // The native tree is freed even if Read throws, and the managed copy no longer
                // points into it.
                libxml.xmlFreeDoc(docPtr);
                docPtr = IntPtr.Zero;
            }
            // Set to 1 here because Read leaves it at 0 when the root has no children.
            progress = 1;
        }

        /// <summary>
        /// Writes this element and its subtree to the file as an indented XML document.
        /// </summary>
        public void Save(string filename, Encoding encoding)
        {
            var buffers = new List<IntPtr>();
            // The version string goes into the same buffer list as every later string, so all of
            // them are freed together at the end.
            docPtr = libxml.xmlNewDoc(ToNative("1.0", buffers));
            try
            {
                libxml.xmlDocSetRootElement(docPtr, Build(docPtr, buffers));
                // Format 1 asks libxml2 to indent the output, and the encoding name is looked up
                // by the enum's integer, so Utf16 (1) gives "UTF-16". A return of -1 means the
                // write failed.
                if (libxml.xmlSaveFormatFileEnc(ToNative(filename, buffers), docPtr,
                    ToNative(encodingNames[(int)encoding], buffers), 1) == -1)
                {
                    throw LastError();
                }
            }
            finally
            {
                libxml.xmlFreeDoc(docPtr);
                docPtr = IntPtr.Zero;
                // Buffers are freed last, after the document, so each buffer outlives every native
                // call that received it.
                buffers.ForEach(Marshal.FreeHGlobal);
            }
        }

        private static string FromNative(IntPtr str)
        {
            if (str == IntPtr.Zero)
            {
                return null;
            }
            // xmlStrlen counts bytes up to the terminator, not characters: é is two UTF-8 bytes,
            // so the count is 2, and decoding turns those bytes into one char.
            var bytes = new byte[libxml.xmlStrlen(str)];
            Marshal.Copy(str, bytes, 0, bytes.Length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        private static Exception LastError()
        {
            var error = Marshal.PtrToStructure<libxml.xmlError>(libxml.xmlGetLastError());
            return new Exception(FromNative(error.message));
        }

        /// <summary>
        /// Copies the string into a null-terminated UTF-8 buffer, listed in buffers for the caller
        /// to free.
        /// </summary>
        private static IntPtr ToNative(string value, List<IntPtr> buffers)
        {
            // Null becomes a null pointer and adds nothing to buffers, so a missing value such as
            // PI text passes through.
            if (value == null)
            {
                return IntPtr.Zero;
            }
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // One extra byte holds the terminating zero, so "abc" gets 4 bytes; the buffer is
            // listed before copying, so it is freed even if the copy fails.
            var str = Marshal.AllocHGlobal(bytes.Length + 1);
            buffers.Add(str);
            Marshal.Copy(bytes, 0, str, bytes.Length);
            Marshal.WriteByte(str, bytes.Length, 0);
            return str;
        }

        private IntPtr Build(IntPtr document, List<IntPtr> buffers)
        {
            IntPtr nodePtr;
            // Types.Node, and any value outside the enum, falls to the default branch and creates
            // an element.
            switch (type)
            {
                case Types.PI:
                    nodePtr = libxml.xmlNewPI(ToNative(name, buffers), ToNative(text, buffers));
                    break;
                case Types.Text:
                    nodePtr = libxml.xmlNewText(ToNative(text, buffers));
                    break;
                case Types.Comment:
                    nodePtr = libxml.xmlNewComment(ToNative(text, buffers));
                    break;
                case Types.CData:
                    // CDATA takes an explicit length, measured in bytes on the UTF-8 buffer just
                    // made.
                    var content = ToNative(text, buffers);
                    nodePtr = libxml.xmlNewCDataBlock(document, content, libxml.xmlStrlen(content));
                    break;
                default:
                    nodePtr = libxml.xmlNewNode(IntPtr.Zero, ToNative(name, buffers));
                    break;
            }
            // Attributes and children are attached to every node type, not only to elements.
            foreach (DictionaryEntry attribute in attributes)
            {
                libxml.xmlNewProp(nodePtr, ToNative((string)attribute.Key, buffers), ToNative((string)attribute.Value, buffers));
            }
            foreach (var element in elements)
            {
                // Each child's subtree is built completely before it is appended, so the children
                // keep their list order.
                libxml.xmlAddChild(nodePtr, element.Build(document, buffers));
            }
            return nodePtr;
        }

        /// <summary>
        /// Reads the node into this object; returns false, leaving it unread, for a blank text node
        /// and for kinds of node that the class does not hold. On the root, progress follows its
        /// children.
        /// </summary>
        private bool Read(IntPtr nodePtr, bool root)
        {
            // Copies the node header into managed memory; the pointers it contains still point
            // into the native document.
            var node = Marshal.PtrToStructure<libxml.xmlNode>(nodePtr);
            switch (node.type)
            {
                case libxml.xmlElementType.XML_ELEMENT_NODE:
                    type = Types.Node;
                    break;
                case libxml.xmlElementType.XML_PI_NODE:
                    type = Types.PI;
                    break;
                case libxml.xmlElementType.XML_TEXT_NODE:
                    // Whitespace-only text is dropped, so the indentation that Save writes does
                    // not come back as text nodes.
                    if (libxml.xmlIsBlankNode(nodePtr) != 0)
                    {
                        return false;
                    }
                    type = Types.Text;
                    break;
                case libxml.xmlElementType.XML_COMMENT_NODE:
                    type = Types.Comment;
                    break;
                case libxml.xmlElementType.XML_CDATA_SECTION_NODE:
                    type = Types.CData;
                    break;
                // Entity references, DTDs and other kinds return false, and the caller discards
                // the object.
                default:
                    return false;
            }
            name = FromNative(node.name);
            text = type == Types.Node ? null : FromNative(node.content);
            // Fresh collections replace any earlier contents, so reading into a reused object
            // leaves nothing from before.
            attributes = new Hashtable();
            for (var attrPtr = node.properties; attrPtr != IntPtr.Zero;)
            {
                var attr = Marshal.PtrToStructure<libxml.xmlAttr>(attrPtr);
                var value = new System.Text.StringBuilder();
                // An attribute's value is stored as a list of child nodes, whose contents are
                // joined in order.
                for (var valuePtr = attr.children; valuePtr != IntPtr.Zero;)
                {
                    var valueNode = Marshal.PtrToStructure<libxml.xmlNode>(valuePtr);
                    value.Append(FromNative(valueNode.content));
                    valuePtr = valueNode.next;
                }
                attributes[FromNative(attr.name)] = value.ToString();
                attrPtr = attr.next;
            }
            var children = new List<IntPtr>();
            // Pointers are gathered first so that the total is known before any progress is
            // reported; reading only the next field avoids marshalling each whole sibling.
            for (var childPtr = node.children; childPtr != IntPtr.Zero; childPtr = Marshal.ReadIntPtr(childPtr, nextOffset))
            {
                children.Add(childPtr);
            }
            elements = new List<XML>();
            for (var index = 0; index < children.Count; index++)
            {
                var element = new XML();
                element.parent = this;
                // A rejected child still counts towards progress but is not kept.
                if (element.Read(children[index], false))
                {
                    elements.Add(element);
                }
                if (root)
                {
                    // With 4 children, progress goes 0.25, 0.5, 0.75, 1; nested levels never
                    // update it.
                    progress = (double)(index + 1) / children.Count;
                }
            }
            return true;
        }
    }
}

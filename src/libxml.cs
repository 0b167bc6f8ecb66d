/*
 * Declares libxml2's native functions and two kernel32 functions for platform invoke, along with
 * managed mirrors of libxml2's tree, namespace and error structures and its enumerations. XML
 * passes these functions only IntPtr handles and UTF-8 buffers it has made itself, and it copies
 * native structures into the classes here with Marshal.PtrToStructure. The classes use sequential
 * layout, so their field order and field sizes must match the native structures exactly. After any
 * mismatch, every later field is read from the wrong offset.
 */
using System;
using System.Runtime.InteropServices;

namespace LCARS_Terminal
{
    internal class libxml
    {
        /// <summary>
        /// The name is resolved through the usual Windows DLL search on the first call to any of
        /// these methods.
        /// </summary>
        private const string libxmlpath = "libxml2.dll";

        /// <summary>
        /// Both lengths are passed by ref so that the native side can write back the counts it
        /// used.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern int isolat1ToUTF8(IntPtr outStr, ref int outlen, IntPtr inStr, ref int inlen);

        [DllImport(libxmlpath)]
        public static extern int UTF8Toisolat1(IntPtr outStr, ref int outlen, IntPtr inStr, ref int inlen);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlAddChild(IntPtr parent, IntPtr cur);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlDocGetRootElement(IntPtr doc);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlDocSetRootElement(IntPtr doc, IntPtr root);

        /// <summary>
        /// Frees the document together with every node attached to it.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern void xmlFreeDoc(IntPtr doc);

        /// <summary>
        /// Returns a pointer to libxml2's global error structure, which XML reads as xmlError.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern IntPtr xmlGetLastError();

        /// <summary>
        /// Non-zero means the node is text made only of whitespace.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern int xmlIsBlankNode(IntPtr node);

        /// <summary>
        /// len is a count of bytes in content.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewCDataBlock(IntPtr doc, IntPtr content, int len);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewChild(IntPtr parent, IntPtr ns, IntPtr name, IntPtr content);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewComment(IntPtr content);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewDoc(IntPtr version);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewNode(IntPtr ns, IntPtr name);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewPI(IntPtr name, IntPtr content);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewProp(IntPtr node, IntPtr name, IntPtr value);

        [DllImport(libxmlpath)]
        public static extern IntPtr xmlNewText(IntPtr content);

        /// <summary>
        /// Returns IntPtr.Zero when the file cannot be read or parsed.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern IntPtr xmlParseFile(IntPtr filename);

        [DllImport(libxmlpath)]
        public static extern int xmlSaveFormatFile(IntPtr filename, IntPtr doc, int format);

        /// <summary>
        /// Returns the number of bytes written or -1 on failure; a non-zero format indents the
        /// output.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern int xmlSaveFormatFileEnc(IntPtr filename, IntPtr doc, IntPtr encoding, int format);

        /// <summary>
        /// Counts bytes before the terminating zero.
        /// </summary>
        [DllImport(libxmlpath)]
        public static extern int xmlStrlen(IntPtr str);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string lpszLib);

        /// <summary>
        /// procName is marshalled as ANSI by default, which matches how GetProcAddress takes export
        /// names.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Shares its first nine fields, _private through doc, with xmlNode, xmlDoc and xmlDtd, so
        /// type and next sit at the same offsets in each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class xmlAttr
        {
            public IntPtr _private;
            /// <summary>
            /// Marshalled as a 4-byte int; on 64-bit the next pointer is aligned, which leaves 4
            /// bytes of padding after this field.
            /// </summary>
            public xmlElementType type;
            public IntPtr name;
            /// <summary>
            /// Head of the node list that holds the value, which XML.Read walks.
            /// </summary>
            public IntPtr children;
            public IntPtr last;
            public IntPtr parent;
            public IntPtr next;
            public IntPtr prev;
            public IntPtr doc;
            public IntPtr ns;
            public xmlAttributeType atype;
            public IntPtr psvi;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class xmlDoc
        {
            public IntPtr _private;
            public xmlElementType type;
            public IntPtr name;
            public IntPtr children;
            public IntPtr last;
            public IntPtr parent;
            public IntPtr next;
            public IntPtr prev;
            public IntPtr doc;
            public int compression;
            public int standalone;
            public IntPtr intSubset;
            public IntPtr extSubset;
            public IntPtr oldNs;
            public IntPtr version;
            public IntPtr encoding;
            public IntPtr ids;
            public IntPtr refs;
            public IntPtr URL;
            public int charset;
            public IntPtr dict;
            public IntPtr psvi;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class xmlDtd
        {
            public IntPtr _private;
            public xmlElementType type;
            public IntPtr name;
            public IntPtr children;
            public IntPtr last;
            public IntPtr parent;
            public IntPtr next;
            public IntPtr prev;
            public IntPtr doc;
            public IntPtr notations;
            public IntPtr elements;
            public IntPtr attributes;
            public IntPtr entities;
            public IntPtr ExternalID;
            public IntPtr SystemID;
            public IntPtr pentities;
        }

        /// <summary>
        /// Two ints come before message, so message lies at offset 8 in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class xmlError
        {
            public int domain;
            public int code;
            public IntPtr message;
            public xmlErrorLevel level;
            public IntPtr file;
            public int line;
            public IntPtr str1;
            public IntPtr str2;
            public IntPtr str3;
            public int int1;
            public int int2;
            public IntPtr ctxt;
            public IntPtr node;
        }

        /// <summary>
        /// Offsets on 64-bit are _private 0, type 8, name 16, children 24, last 32, parent 40 and
        /// next 48; on 32-bit, next is at 24. XML.nextOffset takes its value from this class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class xmlNode
        {
            public IntPtr _private;
            public xmlElementType type;
            public IntPtr name;
            public IntPtr children;
            public IntPtr last;
            public IntPtr parent;
            public IntPtr next;
            public IntPtr prev;
            public IntPtr doc;
            public IntPtr ns;
            public IntPtr content;
            public IntPtr properties;
            public IntPtr nsDef;
            public IntPtr psvi;
            /// <summary>
            /// Private and never read, but kept so that the managed size matches the native
            /// structure.
            /// </summary>
            private ushort line;
            private ushort extra;
        }

        /// <summary>
        /// Starts with next rather than with the shared node header, so a namespace pointer cannot
        /// be read as an xmlNode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class xmlNs
        {
            public IntPtr next;
            public xmlElementType type;
            public IntPtr href;
            public IntPtr prefix;
            public IntPtr _private;
            public IntPtr context;
        }

        /// <summary>
        /// Numbering starts at 1 to match libxml2's values.
        /// </summary>
        public enum xmlAttributeDefault
        {
            XML_ATTRIBUTE_NONE = 1,
            XML_ATTRIBUTE_REQUIRED,
            XML_ATTRIBUTE_IMPLIED,
            XML_ATTRIBUTE_FIXED
        }

        /// <summary>
        /// Runs from CDATA at 1 to NOTATION at 10, and xmlAttr.atype is read as this type.
        /// </summary>
        public enum xmlAttributeType
        {
            XML_ATTRIBUTE_CDATA = 1,
            XML_ATTRIBUTE_ID,
            XML_ATTRIBUTE_IDREF,
            XML_ATTRIBUTE_IDREFS,
            XML_ATTRIBUTE_ENTITY,
            XML_ATTRIBUTE_ENTITIES,
            XML_ATTRIBUTE_NMTOKEN,
            XML_ATTRIBUTE_NMTOKENS,
            XML_ATTRIBUTE_ENUMERATION,
            XML_ATTRIBUTE_NOTATION
        }

        /// <summary>
        /// Values count up from 1: XML_TEXT_NODE is 3, XML_CDATA_SECTION_NODE 4, XML_PI_NODE 7 and
        /// XML_COMMENT_NODE 8. XML.Read switches on these, so inserting or removing a member shifts
        /// every later value.
        /// </summary>
        public enum xmlElementType
        {
            XML_ELEMENT_NODE = 1,
            XML_ATTRIBUTE_NODE,
            XML_TEXT_NODE,
            XML_CDATA_SECTION_NODE,
            XML_ENTITY_REF_NODE,
            XML_ENTITY_NODE,
            XML_PI_NODE,
            XML_COMMENT_NODE,
            XML_DOCUMENT_NODE,
            XML_DOCUMENT_TYPE_NODE,
            XML_DOCUMENT_FRAG_NODE,
            XML_NOTATION_NODE,
            XML_HTML_DOCUMENT_NODE,
            XML_DTD_NODE,
            XML_ELEMENT_DECL,
            XML_ATTRIBUTE_DECL,
            XML_ENTITY_DECL,
            XML_NAMESPACE_DECL,
            XML_XINCLUDE_START,
            XML_XINCLUDE_END,
            XML_DOCB_DOCUMENT_NODE
        }

        /// <summary>
        /// Runs from 0 to XML_FROM_I18N at 27; xmlError.domain is a plain int that can be cast to
        /// this type.
        /// </summary>
        public enum xmlErrorDomain
        {
            XML_FROM_NONE = 0,
            XML_FROM_PARSER,
            XML_FROM_TREE,
            XML_FROM_NAMESPACE,
            XML_FROM_DTD,
            XML_FROM_HTML,
            XML_FROM_MEMORY,
            XML_FROM_OUTPUT,
            XML_FROM_IO,
            XML_FROM_FTP,
            XML_FROM_HTTP,
            XML_FROM_XINCLUDE,
            XML_FROM_XPATH,
            XML_FROM_XPOINTER,
            XML_FROM_REGEXP,
            XML_FROM_DATATYPE,
            XML_FROM_SCHEMASP,
            XML_FROM_SCHEMASV,
            XML_FROM_RELAXNGP,
            XML_FROM_RELAXNGV,
            XML_FROM_CATALOG,
            XML_FROM_C14N,
            XML_FROM_XSLT,
            XML_FROM_VALID,
            XML_FROM_CHECK,
            XML_FROM_WRITER,
            XML_FROM_MODULE,
            XML_FROM_I18N
        }

        /// <summary>
        /// Matches xmlError.level, where XML_ERR_FATAL is 3.
        /// </summary>
        public enum xmlErrorLevel
        {
            XML_ERR_NONE = 0,
            XML_ERR_WARNING,
            XML_ERR_ERROR,
            XML_ERR_FATAL
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace LCARS_Terminal
{
    public class XML
    {
        public enum Encoding
        {
            Utf8,
            Utf16,
            IsoLatin1
        }

        public enum Types
        {
            Node,
            PI,
            Text,
            Comment,
            CData
        }

        /// <summary>
        /// Maps attribute names to values; the key order seen through AttributeNames is whatever
        /// the Hashtable yields, not document order.
        /// </summary>
        private Hashtable attributes;

        private libxml.xmlDoc doc;

        private IntPtr docPtr;

        private List<XML> elements;

        private string name;

        private XML parent;

        /// <summary>
        /// Exposed only as a read-only value reporting how far a load has got.
        /// </summary>
        private double progress;

        private string text;

        private Types type;

        public int AttributeCount
        {
            get { return attributes.Keys.Count; }
        }

        /// <summary>
        /// Returns a fresh copy on each call, so changing the list does not change the attributes.
        /// </summary>
        public List<string> AttributeNames
        {
            get
            {
                var keys = new string[AttributeCount];
                attributes.Keys.CopyTo(keys, 0);
                var list = new List<string>();
                list.AddRange(keys);
                return list;
            }
        }

        public int ElementCount
        {
            get { return elements.Count; }
        }

        /// <summary>
        /// Names come in child order and may repeat when several children share a name.
        /// </summary>
        public List<string> ElementNames
        {
            get { return elements.ConvertAll(element => element.Name); }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Read-only here; null on a root element.
        /// </summary>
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
    }
}

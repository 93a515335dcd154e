/*
 * Reads and edits iXML metadata held as the data of a RIFF chunk. iXmlChunk keeps the raw text in
 * the inherited data and len fields and a parsed copy in an iXML object. Each property getter
 * reads the parsed XmlDocument. Each setter edits that document, serializes it with saveToString
 * and writes the text back through the Xml setter, which refreshes data and len and reparses. iXML
 * addresses elements by XPath below the BWFXML root: the BEXT, FILE_SET, SPEED and TRACK_LIST
 * children, plain root children, and STEINBERG/ATTR_LIST entries made of NAME, TYPE and VALUE. The
 * classes after iXmlChunk hold properties or public fields, with no logic beyond PaymentToken's
 * Title and ToString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace PelreRel.Models
{
    /// <summary>
    /// A StringWriter whose Encoding reports UTF-8 instead of the UTF-16 a plain StringWriter
    /// reports, so code that labels its output by the TextWriter's Encoding sees UTF-8.
    /// </summary>
    public class StringWriterUtf8 : StringWriter
    {
        public StringWriterUtf8(StringBuilder sb) : base(sb) { }

        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>
    /// Wraps an XmlDocument loaded by loadFromMemory. Every other member reads xmlDoc, so
    /// loadFromMemory must run first or those members throw NullReferenceException. Paths are XPath
    /// evaluated from the document node, so "BWFXML" matches only a root element with that name.
    /// </summary>
    [Serializable]
    public class iXML
    {

        //iXML formatting
        private string sBWFXMLNode = "BWFXML";
        /// <summary>
        /// The BEXT element under the root. DeleteKey and UpdateKey search only its children.
        /// </summary>
        private string sBWFNode = "BWFXML/BEXT";
        private string sSteinbergNode = "BWFXML/STEINBERG";
        /// <summary>
        /// The ATTR_LIST that SetSteinbergValue appends new ATTR entries to. AddSubkey creates it
        /// under STEINBERG.
        /// </summary>
        private string sSteinbergRoot = "BWFXML/STEINBERG/ATTR_LIST";
        /// <summary>
        /// Every ATTR entry. Each is matched by the text of its NAME child and keeps its value in
        /// VALUE.
        /// </summary>
        private string sSteinbergList = "BWFXML/STEINBERG/ATTR_LIST/ATTR";
        private string sTrackList = "BWFXML/TRACK_LIST/TRACK";
        /// <summary>
        /// Replaced by a new document on every loadFromMemory call, including a failed one.
        /// </summary>
        private XmlDocument xmlDoc;

        /// <summary>
        /// Parses the bytes and gives the document a UTF-8 declaration. Any exception returns
        /// false. xmlDoc is assigned before the try, so after a failure it is an empty document,
        /// and all lookups on it return empty strings or null.
        /// </summary>
        public bool loadFromMemory(byte[] btSource)
        {
            xmlDoc = new XmlDocument();
            // With no resolver, the parser does not load external DTDs or entities that the data
            // refers to.
            xmlDoc.XmlResolver = null;
            try
            {
                // The StreamReader takes the encoding from a byte order mark, and otherwise reads
                // the bytes as UTF-8.
                using (StreamReader sr = new StreamReader(new MemoryStream(btSource), true))
                    xmlDoc.Load(sr);
                // An existing declaration is relabelled UTF-8 whatever it said, to match the UTF-8
                // bytes the chunk stores. A document without one gets a new declaration before its
                // root.
                if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                    ((XmlDeclaration)xmlDoc.FirstChild).Encoding = "UTF-8";
                else
                {
                    XmlDeclaration xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                    xmlDeclaration.Encoding = "UTF-8";
                    xmlDoc.InsertBefore(xmlDeclaration, xmlDoc.DocumentElement);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the root BWFXML element has a direct child with exactly this case-sensitive
        /// name. When the document has no BWFXML root, it appends an empty BWFXML element under the
        /// existing root, if there is one, and returns false, so this check can change the
        /// document.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            XmlNode bwfxmlNode = xmlDoc.SelectSingleNode(sBWFXMLNode);
            if (bwfxmlNode == null)
            {
                XmlNode node = xmlDoc.DocumentElement;
                if (node == null) return false;
                XmlElement newElem = xmlDoc.CreateElement(sBWFXMLNode);
                newElem.InnerText = "";
                node.AppendChild(newElem);
                return false;
            }

#pragma warning disable CS8605 // Unboxing a possibly null value.
            // Only direct children are compared, so a child of BEXT or an ATTR entry with this
            // name does not count.
            foreach (XmlNode keyToFind in bwfxmlNode)
            {
                if (keyToFind.Name == strKey)

                    return true;

            }
#pragma warning restore CS8605 // Unboxing a possibly null value.
            return false;

        }
        /// <summary>
        /// Appends the key as a new child of the document's root element. A key that is already a
        /// root child goes to UpdateKey, which edits only a same-named child of BEXT. So
        /// AddKey("BEXT", "") with BEXT present changes nothing and keeps BEXT's children, and the
        /// *_Set helpers can call it before every write without losing earlier values.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }

            XmlNode node = xmlDoc.DocumentElement;

            if (node == null) return;
            XmlElement newElem = xmlDoc.CreateElement(strKey);
            newElem.InnerText = strValue;
            node.AppendChild(newElem);

        }

        /// <summary>
        /// Makes sure parent is a root child, then adds strKey with strValue under BWFXML/STEINBERG
        /// when that node exists and has no child of that name. The second step uses STEINBERG
        /// whatever parent names. Steinberg_Element_Set calls it with STEINBERG and ATTR_LIST to
        /// create both levels.
        /// </summary>
        public void AddSubkey(string parent, string strKey, string strValue)
        {
            AddKey(parent, "");

            if (SubkeyExists(sSteinbergNode, strKey))
                return;

            XmlNode node = xmlDoc.SelectSingleNode(sSteinbergNode);

            if (node == null) return;
            XmlElement newElem = xmlDoc.CreateElement(strKey);
            newElem.InnerText = strValue;
            node.AppendChild(newElem);

        }

        /// <summary>
        /// parent is an XPath expression. A path that matches nothing gives false.
        /// </summary>
        public bool SubkeyExists(string parent, string strKey)
        {
            XmlNode node = xmlDoc.SelectSingleNode(parent);
            if (node == null) return false;


#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode keyToFind in node)
            {
                if (keyToFind.Name == strKey)
                    return true;
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.
            return false;

        }


        /// <summary>
        /// Goes on only when the key is a direct child of the root, then removes the first
        /// same-named child of BEXT.
        /// </summary>
        public void DeleteKey(string strKey)
        {
            if (!KeyExists(strKey)) return;

            XmlNode node = xmlDoc.SelectSingleNode(sBWFNode);
            if (node == null) return;
#pragma warning disable CS8602, CS8600, CS8605 // Dereference of a possibly null reference.
#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode keyToFind in node)
            {
                if (keyToFind.Name == strKey)
                {
                    node.RemoveChild(keyToFind);
                    return;
                }
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.
#pragma warning restore CS8602, CS8600, CS8605 // Dereference of a possibly null reference.

        }
        /// <summary>
        /// A key absent from the root is appended there through AddKey. For a key that is present,
        /// the first same-named child of BEXT gets the new text, and nothing changes if BEXT has no
        /// such child. AddKey calls back here only when the key exists, and this calls AddKey only
        /// when it does not, so the two never loop.
        /// </summary>
        public void UpdateKey(string strKey, string newValue)
        {
            if (!KeyExists(strKey))
            {
                AddKey(strKey, newValue);
                return;
            }

            XmlNode node = xmlDoc.SelectSingleNode(sBWFNode);
            if (node == null) return;

#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode keyToFind in node)
            {
                if (keyToFind != null && keyToFind.Name == strKey)
                {
                    keyToFind.InnerText = newValue;
                    return;
                }
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.

        }

        /// <summary>
        /// Serializes the whole document. Any exception gives an empty string, which the *_Set
        /// helpers pass to the Xml setter, leaving the chunk with zero-length data.
        /// </summary>
        public string saveToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                StringWriter writer = new StringWriter(sb);
                xmlDoc.Save(writer);
                writer.Flush();

                return sb.ToString();

            }
            catch (Exception) { }
            return string.Empty;
        }

        /// <summary>
        /// Returns the text of the first direct child named strKey under the node at path. A
        /// missing path, a missing child and an empty element all give an empty string, so callers
        /// cannot tell them apart.
        /// </summary>
        public string GetValue(string strKey, string path)
        {

            XmlNode node = xmlDoc.SelectSingleNode(path);
            if (node == null) return string.Empty;

#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode keyToFind in node)
            {
                if (keyToFind.Name == strKey)
                {
                    return keyToFind.InnerText;
                }
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.
            return string.Empty;
        }

        /// <summary>
        /// Sets the text of the first same-named child of the node at path, or appends a new child
        /// at the end of that node. Returns value. When path matches nothing, it writes nothing and
        /// returns an empty string; the *_Set helpers create the parent with AddKey before calling
        /// it.
        /// </summary>
        public string SetValue(string strKey, string path, string value)
        {

            XmlNode node = xmlDoc.SelectSingleNode(path);
            if (node == null)
            {
                return string.Empty;
            }

#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode keyToFind in node)
            {
                if (keyToFind.Name == strKey)
                {
                    keyToFind.InnerText = value;
                    return value;
                }
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.

            // Not found, so add it.
            XmlElement newElem = xmlDoc.CreateElement(strKey);
            newElem.InnerText = value;
            node.AppendChild(newElem);

            return value;
        }

        /// <summary>
        /// Scans every ATTR entry for a NAME whose text equals strKey and returns that entry's
        /// VALUE text. An entry with that NAME but no VALUE child is passed over and the scan goes
        /// on. No match gives an empty string.
        /// </summary>
        public string GetSteinbergValue(string strKey)
        {
            XmlNodeList nodesToCheck = xmlDoc.SelectNodes(sSteinbergList);
            if (nodesToCheck == null) return string.Empty;

#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode node in nodesToCheck)
            {
                if (node["NAME"] != null && node["NAME"].InnerText == strKey)
                {
                    if (node["VALUE"] != null)
                        return node["VALUE"].InnerText.ToString();
                }
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.

            return string.Empty;
        }

        /// <summary>
        /// Updates VALUE in the first ATTR whose NAME matches and that has a VALUE child; otherwise
        /// it builds a new ATTR with NAME, TYPE and VALUE children. A matching entry that lacks
        /// VALUE is therefore kept, and a second entry with the same NAME is added.
        /// </summary>
        public string SetSteinbergValue(string strKey, string strValue)
        {
            XmlNodeList nodesToCheck = xmlDoc.SelectNodes(sSteinbergList);
            if (nodesToCheck != null)
            {
                foreach (XmlNode node in nodesToCheck)
                {
                    if (node["NAME"] != null && node["NAME"].InnerText == strKey)
                    {
                        if (node["VALUE"] != null)
                        {
                            node["VALUE"].InnerText = strValue;
                            return strValue;
                        }
                    }
                }
            }

            XmlElement newElem = xmlDoc.CreateElement("ATTR");
            XmlElement nameElem = xmlDoc.CreateElement("NAME");
            nameElem.InnerText = strKey;

            newElem.AppendChild(nameElem);
            // TYPE is int only when the whole value parses as an Int32: "120" gives int, while
            // "120.5", "" and "3000000000" (beyond Int32) give string. TYPE is set only when the
            // entry is created, and later updates leave it as first written.
            string dataType = int.TryParse(strValue, out _) ? "int" : "string";
            XmlElement typeElem = xmlDoc.CreateElement("TYPE");
            typeElem.InnerText = dataType;
            newElem.AppendChild(typeElem);

            XmlElement valueElem = xmlDoc.CreateElement("VALUE");
            valueElem.InnerText = strValue;
            newElem.AppendChild(valueElem);

            // Without an ATTR_LIST, the new entry is discarded and an empty string is returned.
            // Callers must create the list first, as Steinberg_Element_Set does through AddSubkey.
            XmlNode attrListNode = xmlDoc.SelectSingleNode(sSteinbergRoot);

            if (attrListNode == null)
                return string.Empty;

            attrListNode.AppendChild(newElem);

            return strValue;
        }

        public string GetTrackNameValue(string strKey)
        {
            XmlNodeList trackListNodes = xmlDoc.SelectNodes("BWFXML/TRACK_LIST");
            if (trackListNodes == null) return string.Empty;

            int track = 1;
            int track_count = 0;
#pragma warning disable CS8605 // Unboxing a possibly null value.
            // Each TRACK_LIST that has a TRACK_COUNT overwrites track_count, so the last such list
            // sets the limit for the tracks of all lists.
            foreach (XmlNode node in trackListNodes)
            {
                // An empty or non-numeric TRACK_COUNT counts as none.
                if (node["TRACK_COUNT"] != null)
                    int.TryParse(node["TRACK_COUNT"].InnerText, out track_count);
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.

            // Selects the TRACK children of every TRACK_LIST, in document order.
            XmlNodeList nodesToCheck = xmlDoc.SelectNodes(sTrackList);
            if (nodesToCheck == null) return string.Empty;

            string retValue = "";
#pragma warning disable CS8605 // Unboxing a possibly null value.
            foreach (XmlNode node in nodesToCheck)
            {
                // track counts from 1, so the loop stops once track_count lines are written, and a
                // count of 0 stops at once and returns an empty string. With TRACK_COUNT 2 and
                // tracks 1=A, 2=B and 3=C: track 1 adds "TRK1=A\n", track 2 adds "TRK2=B" with no
                // newline because 2 equals the count, and track 3 breaks.
                if (track == track_count + 1) break;
                // A track without CHANNEL_INDEX is listed with no index.
                retValue += "TRK" + node["CHANNEL_INDEX"]?.InnerText;
                if (node["NAME"] != null)
                {
                    retValue += "=" + node["NAME"].InnerText.ToString();
                }
                // The newline is left off only after the track whose number equals track_count.
                // With fewer tracks than the count, the last line keeps its newline, and the final
                // TrimEnd removes it along with any trailing spaces of the last name.
                if (track != track_count)
                {
                    retValue += "\n";
                }
                track++;
            }
#pragma warning restore CS8605 // Unboxing a possibly null value.

            return retValue.TrimEnd();
        }

    }

    /// <summary>
    /// A Chunk whose data holds iXML text, with a parsed iXML copy kept beside it. Every property
    /// setter edits the parsed copy and then writes its serialized text back through Xml. That
    /// keeps data and len, which Chunk.Save writes, in step with each change.
    /// </summary>
    public class iXmlChunk : Chunk
    {
        // Parsed form of the XML data.
        private iXML ixml;

        /// <summary>
        /// Builds a minimal document that holds only IXML_VERSION, with position -1, which no file
        /// offset can be. The other constructor falls back to these bytes when its data will not
        /// parse.
        /// </summary>
        public iXmlChunk()
        {
            signature = "iXML";
            string sXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><BWFXML><IXML_VERSION>1.4</IXML_VERSION></BWFXML>";
            UTF8Encoding utf8 = new UTF8Encoding();
            data = utf8.GetBytes(sXml);
            position = -1;
            len = data.Length;
            ixml = new iXML();
            ixml.loadFromMemory(data);
        }

        /// <summary>
        /// Copies signature and position and reads the source bytes as UTF-8 text, repairing the
        /// header before parsing. alignment stays 0, and data becomes a new array, so the source
        /// chunk's bytes are not changed.
        /// </summary>
        public iXmlChunk(Chunk source) : base()
        {
            this.signature = source.signature;
            this.position = source.position;

            string sXml = System.Text.Encoding.UTF8.GetString(source.data);
            // A declaration that spells the attribute "encording", in any case, is rewritten to
            // "encoding" so that the parser accepts it.
            sXml = Assistant.ReplaceString(sXml, "encording", "encoding", StringComparison.InvariantCultureIgnoreCase);
            char[] separator = new char[1] { ' ' };
            string[] parts = sXml.Split(separator);
            // Text that splits on spaces into more than two pieces, and whose first piece is not
            // "<?xml" in any case, is taken to lack a declaration and gets one. For '<BWFXML><A>x
            // y z</A></BWFXML>' the first piece is '<BWFXML><A>x', so a declaration is prepended.
            // Text with fewer than two spaces is left as it is, and only the parsed document then
            // gets a declaration, from loadFromMemory.
            if (parts.Length > 2 && parts[0].ToLower() != "<?xml")
            {
                sXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + sXml;
            }
            
            // A bare ampersand between spaces would stop the parser, so " & " becomes " &amp; ".
            // An ampersand without spaces around it, as in "a&b", is left alone.
            sXml = sXml.Replace(" & ", " &amp; ");

            // data and len now hold the repaired text, not the source bytes.
            data = System.Text.Encoding.UTF8.GetBytes(sXml);
            len = data.Length;
            ixml = new iXML();
            // A failed load starts from the document the default constructor builds: reads return
            // empty, and the first setter writes a valid chunk in place of the unreadable one.
            if (!ixml.loadFromMemory(data))
                ixml.loadFromMemory(new iXmlChunk().data);
        }


        /// <summary>
        /// Gets or sets the xml string in the iXmlChunk.
        /// </summary>
        /// <value>The xml.</value>
        public string Xml
        {
            get
            {
                if (len == 0) return "";
                // Null bytes, such as padding added by Align, are removed and a utf-16 declaration
                // is reported as utf-8; the text after the declaration is kept as it is.
                string sHdr = System.Text.Encoding.UTF8.GetString(data);
                // hdrEnd is one past the "?" of the first "?>", so the replacement covers the
                // declaration up to that "?". For '<?xml version="1.0"
                // encoding="utf-16"?><BWFXML/>', "?>" sits at index 37, hdrEnd is 38, and only the
                // first 38 characters can change. Text with no "?>" gives hdrEnd 0, and nothing is
                // replaced.
                int hdrEnd = sHdr.IndexOf("?>") + 1;
                sHdr = Assistant.ReplaceString(sHdr.Substring(0, hdrEnd), "utf-16", "utf-8", StringComparison.InvariantCultureIgnoreCase) + sHdr.Substring(hdrEnd);
                sHdr = sHdr.Replace("\0", "");

                return sHdr;
            }
            set
            {
                string sHdr = value;
                // Only the declaration's utf-16 is changed, not element values after it.
                int hdrEnd = sHdr.IndexOf("?>") + 1;
                sHdr = Assistant.ReplaceString(sHdr.Substring(0, hdrEnd), "utf-16", "utf-8", StringComparison.InvariantCultureIgnoreCase) + sHdr.Substring(hdrEnd);
                // Removes standalone="yes" anywhere in the text, in any case, not only in the
                // declaration.
                sHdr = Assistant.ReplaceString(sHdr, " standalone=\"yes\"", "", StringComparison.InvariantCultureIgnoreCase);

                // The parsed iXML object is reloaded from the new text, so later setters build on
                // it.
                data = System.Text.Encoding.UTF8.GetBytes(sHdr);
                len = data.Length;
                // Text that does not parse is still stored in data, and ixml then holds an empty
                // document, so the getters return empty strings.
                ixml.loadFromMemory(data);
            }
        }

        /// <summary>
        /// Sets or gets the element within the XML file.
        /// </summary>
        /// <param name="name">The element name</param>
        /// <returns></returns>
        private string Root_Element(string name)
        {
            // Reads direct children of the root BWFXML element, such as SCENE or TAKE.
            return ixml.GetValue(name, "BWFXML");
        }
        private string Root_Element_Set(string name, string value)
        {
            string ret = ixml.SetValue(name, "BWFXML", value);
            // Serializing back through Xml updates data and len and reparses. Without this step
            // the edit would stay only in the parsed document, and Save would write the old bytes.
            Xml = ixml.saveToString();
            return ret;
        }

        private string Steinberg_Element(string name)
        {
            return ixml.GetSteinbergValue(name);
        }
        private string Steinberg_Element_Set(string name, string value)
        {
            // Creates STEINBERG under the root, and ATTR_LIST under it, when they are missing.
            // Without ATTR_LIST, SetSteinbergValue drops the new entry.
            ixml.AddSubkey("STEINBERG", "ATTR_LIST", "");
            string ret = ixml.SetSteinbergValue(name, value);
            Xml = ixml.saveToString();
            return ret;
        }

        private string BWF_Element(string name)
        {
            return ixml.GetValue(name, "BWFXML/BEXT");
        }
        private string BWF_FileSet_Element(string name)
        {
            return ixml.GetValue(name, "BWFXML/FILE_SET");
        }
        private string BWF_Element_Set(string name, string value)
        {
            // Creates BEXT when it is missing, so that SetValue's path exists. An existing BEXT
            // keeps its children, as traced at AddKey.
            ixml.AddKey("BEXT", "");
            string ret = ixml.SetValue(name, "BWFXML/BEXT", value);
            Xml = ixml.saveToString();
            return ret;
        }
        private string BWF_FileSet_Element_Set(string name, string value)
        {
            // Follows the same steps as BWF_Element_Set, with FILE_SET as the parent.
            ixml.AddKey("FILE_SET", "");
            string ret = ixml.SetValue(name, "BWFXML/FILE_SET", value);
            Xml = ixml.saveToString();
            return ret;
        }


        private string Speed_Element(string name)
        {
            return ixml.GetValue(name, "BWFXML/SPEED");
        }
        private string Speed_Element_Set(string name, string value)
        {
            ixml.AddKey("SPEED", "");
            string ret = ixml.SetValue(name, "BWFXML/SPEED", value);
            Xml = ixml.saveToString();
            return ret;
        }

        private string Track_List_Element(string name)
        {
            // Reads from the first TRACK only, since SelectSingleNode returns the first match.
            return ixml.GetValue(name, "BWFXML/TRACK_LIST/TRACK");
        }
        private string Track_List_Element_Set(string name, string value)
        {
            // Only TRACK_LIST is created, not a TRACK inside it. With no TRACK, SetValue finds no
            // node, writes nothing and returns an empty string, yet the document is still
            // reserialized.
            ixml.AddKey("TRACK_LIST", "");
            string ret = ixml.SetValue(name, "BWFXML/TRACK_LIST/TRACK", value);
            Xml = ixml.saveToString();
            return ret;
        }

        private string Track_Name_Element(string name)
        {
            // Returns the TRK lines that GetTrackNameValue builds for all tracks, rather than the
            // NAME of one track.
            return ixml.GetTrackNameValue("NAME");
        }

        /// <summary>
        /// Gets or sets the BWF description.
        /// </summary>
        /// <value>The description.</value>
        public string BWF_Description
        {
            // Read from BWFXML/BEXT. An absent element gives an empty string.
            get { return BWF_Element("BWF_DESCRIPTION"); }
            set { BWF_Element_Set("BWF_DESCRIPTION", value); }
        }
        /// <summary>
        /// Gets or sets the BWF coding history.
        /// </summary>
        /// <value>The coding history.</value>
        public string BWF_Coding_History
        {
            get { return BWF_Element("BWF_CODING_HISTORY"); }
            set { BWF_Element_Set("BWF_CODING_HISTORY", value); }
        }
        /// <summary>
        /// Gets or sets the BWF origination date.
        /// </summary>
        /// <value>The origination date.</value>
        public string BWF_Orig_Date
        {
            get { return BWF_Element("BWF_ORIGINATION_DATE"); }
            set { BWF_Element_Set("BWF_ORIGINATION_DATE", value); }
        }
        /// <summary>
        /// Gets or sets the BWF origination time.
        /// </summary>
        /// <value>The origination time.</value>
        public string BWF_Orig_Time
        {
            get { return BWF_Element("BWF_ORIGINATION_TIME"); }
            set { BWF_Element_Set("BWF_ORIGINATION_TIME", value); }
        }
        /// <summary>
        /// Gets or sets the BWF originator reference.
        /// </summary>
        /// <value>The originator reference.</value>
        public string BWF_Originator_Ref
        {
            get { return BWF_Element("BWF_ORIGINATOR_REFERENCE"); }
            set { BWF_Element_Set("BWF_ORIGINATOR_REFERENCE", value); }
        }
        /// <summary>
        /// Gets or sets the BWF originator.
        /// </summary>
        /// <value>The originator.</value>
        public string BWF_Originator
        {
            get { return BWF_Element("BWF_ORIGINATOR"); }
            set { BWF_Element_Set("BWF_ORIGINATOR", value); }
        }
        /// <summary>
        /// Gets or sets the BWF time reference low.
        /// </summary>
        /// <value>The time reference low.</value>
        public string BWF_TimeReferenceLow
        {
            get { return BWF_Element("BWF_TIME_REFERENCE_LOW"); }
            set { BWF_Element_Set("BWF_TIME_REFERENCE_LOW", value); }
        }
        /// <summary>
        /// Gets or sets the BWF time reference high.
        /// </summary>
        /// <value>The time reference high.</value>
        public string BWF_TimeReferenceHigh
        {
            get { return BWF_Element("BWF_TIME_REFERENCE_HIGH"); }
            set { BWF_Element_Set("BWF_TIME_REFERENCE_HIGH", value); }
        }
        /// <summary>
        /// Gets or sets the BWF Umid
        /// </summary>
        /// <value>The Umid.</value>
        public string BWF_Umid
        {
            get { return BWF_Element("BWF_UMID"); }
            set { BWF_Element_Set("BWF_UMID", value); }
        }
        /// <summary>
        /// Gets or sets the BWF File_Set_Total_Files.
        /// </summary>
        /// <value>The File Set Total File Count.</value>
        public string BWF_File_Set_Total_Files
        {
            // Stored under FILE_SET, not BEXT, though the name shares the BWF_ prefix.
            get { return BWF_FileSet_Element("TOTAL_FILES"); }
            set { BWF_FileSet_Element_Set("TOTAL_FILES", value); }
        }

        /// <summary>
        /// Gets or sets the timecode rate.
        /// </summary>
        /// <value>The timecode rate.</value>
        public string TIMECODE_RATE
        {
            // Read from and written to BWFXML/SPEED.
            get { return Speed_Element("TIMECODE_RATE"); }
            set { Speed_Element_Set("TIMECODE_RATE", value); }
        }
        /// <summary>
        /// Gets or sets the timecode flag.
        /// </summary>
        /// <value>The timecode flag.</value>
        public string TIMECODE_FLAG
        {
            get { return Speed_Element("TIMECODE_FLAG"); }
            set { Speed_Element_Set("TIMECODE_FLAG", value); }
        }
        /// <summary>
        /// Gets or sets the channel index.
        /// </summary>
        /// <value>The channel index.</value>
        public string CHANNEL_INDEX
        {
            get { return Track_List_Element("CHANNEL_INDEX"); }
            set { Track_List_Element_Set("CHANNEL_INDEX", value); }
        }
        /// <summary>
        /// Gets or sets the channel name.
        /// </summary>
        /// <value>The channel name.</value>
        public string NAME 
        {
            // The getter gives the joined TRK lines, while the setter writes NAME on the first
            // TRACK only. After setting "Boom" on a track with CHANNEL_INDEX 1, the getter returns
            // "TRK1=Boom" only when TRACK_COUNT is at least 1.
            get { return Track_Name_Element("NAME"); }
            set { Track_List_Element_Set("NAME", value); }
        }
        /// <summary>
        /// Gets or sets the scene.
        /// </summary>
        /// <value>The scene.</value>
        public string SCENE
        {
            // Stored as a direct child of the BWFXML root.
            get { return Root_Element("SCENE"); }
            set { Root_Element_Set("SCENE", value); }
        }
        /// <summary>
        /// Gets or sets the take.
        /// </summary>
        /// <value>The take.</value>
        public string TAKE
        {
            get { return Root_Element("TAKE"); }
            set { Root_Element_Set("TAKE", value); }
        }
        /// <summary>
        /// Gets or sets the tape.
        /// </summary>
        /// <value>The tape.</value>
        public string TAPE 
        {
            get { return Root_Element("TAPE"); }
            set { Root_Element_Set("TAPE", value); }
        }
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>The project.</value>
        public string PROJECT 
        {
            get { return Root_Element("PROJECT");  }
            set { Root_Element_Set("PROJECT", value); }
        }
        /// <summary>
        /// Gets or sets the note.
        /// </summary>
        /// <value>The note.</value>
        public string NOTE 
        {
            get { return Root_Element("NOTE"); }
            set { Root_Element_Set("NOTE", value); }
        }


        /// <summary>
        /// Steinberg Tags
        /// </summary>
        /// <value>The STEINBERG tag value</value>
        public string MediaAlbum
        {
            // Each of these properties is one ATTR entry in STEINBERG/ATTR_LIST whose NAME is the
            // property's name. The entry's TYPE is fixed when it is first written.
            get { return Steinberg_Element("MediaAlbum"); }
            set { Steinberg_Element_Set("MediaAlbum", value); }
        }
        public string AudioCDName
        {
            get { return Steinberg_Element("AudioCDName"); }
            set { Steinberg_Element_Set("AudioCDName", value); }
        }
        public string AudioActor
        {
            get { return Steinberg_Element("AudioActor"); }
            set { Steinberg_Element_Set("AudioActor", value); }
        }
        public string MediaCategoryPost
        {
            get { return Steinberg_Element("MediaCategoryPost"); }
            set { Steinberg_Element_Set("MediaCategoryPost", value); }
        }
        public string MusicalCategory
        {
            get { return Steinberg_Element("MusicalCategory"); }
            set { Steinberg_Element_Set("MusicalCategory", value); }
        }
        public string MediaComment
        {
            get { return Steinberg_Element("MediaComment"); }
            set { Steinberg_Element_Set("MediaComment", value); }
        }
        public string MediaCompany
        {
            get { return Steinberg_Element("MediaCompany"); }
            set { Steinberg_Element_Set("MediaCompany", value); }
        }
        public string MediaLibraryName
        {
            get { return Steinberg_Element("MediaLibraryName"); }
            set { Steinberg_Element_Set("MediaLibraryName", value); }
        }
        public string MediaRecordingLocation
        {
            get { return Steinberg_Element("MediaRecordingLocation"); }
            set { Steinberg_Element_Set("MediaRecordingLocation", value); }
        }
        public string MediaTrackTitle
        {
            get { return Steinberg_Element("MediaTrackTitle"); }
            set { Steinberg_Element_Set("MediaTrackTitle", value); }
        }
        public string MediaArtist
        {
            get { return Steinberg_Element("MediaArtist"); }
            set { Steinberg_Element_Set("MediaArtist", value); }
        }
        public string AudioSoundEditor 
        {
            get { return Steinberg_Element("AudioSoundEditor"); }
            set { Steinberg_Element_Set("AudioSoundEditor", value); }
        }
        public string MediaGenre 
        {
            get { return Steinberg_Element("MediaGenre"); }
            set { Steinberg_Element_Set("MediaGenre", value); }
        }
        public string AudioEpisode
        {
            get { return Steinberg_Element("AudioEpisode"); }
            set { Steinberg_Element_Set("AudioEpisode", value); }
        }
        public string MediaTrackNumber
        {
            // Written as "7", a new entry gets TYPE int. A later write of "7a" changes VALUE only,
            // and TYPE stays int.
            get { return Steinberg_Element("MediaTrackNumber"); }
            set { Steinberg_Element_Set("MediaTrackNumber", value); }
        }
        public string MediaRating 
        {
            get { return Steinberg_Element("MediaRating"); }
            set { Steinberg_Element_Set("MediaRating", value); }
        }
        public string AudioSyncpoint
        {
            get { return Steinberg_Element("AudioSyncpoint"); }
            set { Steinberg_Element_Set("AudioSyncpoint", value); }
        }
        public string SmfCopyRight
        {
            get { return Steinberg_Element("SmfCopyRight"); }
            set { Steinberg_Element_Set("SmfCopyRight", value); }
        }
        public string AudioSoundMixer
        {
            get { return Steinberg_Element("AudioSoundMixer"); }
            set { Steinberg_Element_Set("AudioSoundMixer", value); }
        }
        public string MusicalInstrument
        {
            get { return Steinberg_Element("MusicalInstrument"); }
            set { Steinberg_Element_Set("MusicalInstrument", value); }
        }
        public string MediaLibraryManufacturerName
        {
            get { return Steinberg_Element("MediaLibraryManufacturerName"); }
            set { Steinberg_Element_Set("MediaLibraryManufacturerName", value); }
        }
        public string MediaRecordingMethod
        {
            get { return Steinberg_Element("MediaRecordingMethod"); }
            set { Steinberg_Element_Set("MediaRecordingMethod", value); }
        }
        public string MusicalCharacter
        {
            get { return Steinberg_Element("MusicalCharacter"); }
            set { Steinberg_Element_Set("MusicalCharacter", value); }
        }
        public string MusicalTempo
        {
            get { return Steinberg_Element("MusicalTempo"); }
            set { Steinberg_Element_Set("MusicalTempo", value); }
        }
        public string MediaTemplateCategory
        {
            get { return Steinberg_Element("MediaTemplateCategory"); }
            set { Steinberg_Element_Set("MediaTemplateCategory", value); }
        }
        public string MusicalStyle
        {
            get { return Steinberg_Element("MusicalStyle"); }
            set { Steinberg_Element_Set("MusicalStyle", value); }
        }
    }

    public class MailjetModel
    {
        public string u { get; set; }
        public string p { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes this type as a NewsModel element in the namespace given here, with its
    /// public fields as child elements.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("NewsModel", Namespace = "http://www.dotnetcoretutorials.com/namespace")]
    public class NewsModel
    {
        public string title;
        public string link;
        public string description;
        public string generator;
        public string docs;
        public string language;
        public DateTime pubDate;
        public DateTime lastBuildDate;
        public bool kill;
        
    }

    public class PaymentTokenMeta
    {
        public string last4 { get; set; }
        public string expiry_year { get; set; }
        public string expiry_month { get; set; }
        public string card_type { get; set; }
    }

    public class PaymentToken
    {
        public string token { get; set; }
        public string gateway_id { get; set; }
        public PaymentTokenMeta meta { get; set; }

        /// <summary>
        /// Requires meta to be set; a null meta throws NullReferenceException. A card_type of
        /// "Debit", last4 of "1234" and gateway_id of "gw1" give "Debit(...1234) to gw1".
        /// </summary>
        public string Title
        {
            get
            {
                return $"{meta.card_type}(...{meta.last4}) to {gateway_id}";
            }
        }

        /// <summary>
        /// Gives the same text as Title, so controls that show items through ToString display it
        /// too.
        /// </summary>
        public override string ToString()
        {
            return $"{meta.card_type}(...{meta.last4}) to {gateway_id}";
        }
    }

    public class SignInInfo
    {
        public string id { get; set; }
        public string username { get; set; }
        public string email { get; set; }

        public string first_name { get; set; }

        public string last_name { get; set; }

        public string business_name { get; set; }

        public string count { get; set; }

        public string vat_number { get; set; }
        public string nonce { get; set; }

        /// <summary>
        /// Each token needs meta set before its Title or ToString is used.
        /// </summary>
        public List<PaymentToken> tokens { get; set; }
    }

    public class PriceModel
    {
        public string Price { get; set; }
        public int Value { get; set; }
    }

    public class PurchasedItem {
        public string SKU { get; set; }
        public int dl_count { get; set; }
        public DateTime date_purchased { get; set; }
        public string price { get; set; }
        public string oder_id { get; set; }
        public string dl_path { get; set; }
        public int total_files { get; set; }
        public int quantity { get; set; }
    }

    public class PurchasedItemList
    {
        public int count { get; set; }
        public int id { get; set; }
        public string email { get; set; }
        public string username { get; set; }
        public List<PurchasedItem> bralevias { get; set; }
        public string status { get; set; }
    }

    public class SettingModel
    {
        public int Id { get; set; }
        public string User_Id { get; set; }
        public bool Signed_In { get; set; }
        public string Last_User { get; set; }
        public string Password { get; set; }
        public string Last_Download_Path { get; set; }
        public string Last_Theme_Color { get; set; }
        public string Reverse1 { get; set; }
        public string Reverse2 { get; set; }
        public string Reverse3 { get; set; }
        public string Reverse4 { get; set; }
        public string Reverse5 { get; set; }
    }
}

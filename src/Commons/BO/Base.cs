/*
 * Maps a data object's public instance fields to and from XML text and rows of column values,
 * using reflection, so a derived class only declares fields and may override isValid. toXml walks
 * the fields, writes one element per field, and nests the output of Base-derived fields and list
 * items. The two bool load overloads parse row values or XML child elements into DateTime, numeric
 * and string fields. load(string) and loadXml build an XmlDocument and pass its root element to
 * the node loader. Parse failures are mostly recorded in the shared error list rather than thrown,
 * and a loader returns true only when nothing failed and isValid then agrees.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Text;
using System.Collections;
using HttpTraceLinkApplication;
using Newtonsoft.Json;

namespace PelbeTix.Commons.BO
{
    /// <summary>
    /// Contract for entities that check their own consistency; both bool loaders in this file call
    /// it as their last step.
    /// </summary>
    public interface IValidable
    {
        bool isValid();
    }
    /// <summary>
    /// Data must live in public instance fields: properties and non-public fields are invisible to
    /// every reflective method below.
    /// </summary>
    public class Base : IValidable
    {
        #region Variables
        /// <summary>
        /// Raw text placed inside the opening tag by toXml, padded with a space on each side: a
        /// value of id="3" on a class Ticket gives &lt;TICKET id="3" &gt;. It is inserted as is,
        /// and this class never sets it.
        /// </summary>
        protected string _xmlAttributs = "";
        /// <summary>
        /// Receives the whole XML node when load(XmlNode) is called on an enumerable instance;
        /// nothing in this class reads it back.
        /// </summary>
        protected XmlNode _xmlNode = null;
        /// <summary>
        /// Each entry pairs a field name with a message, and the name is empty when a whole row or
        /// node failed. Entries accumulate across load calls because nothing here clears the list.
        /// </summary>
        protected List<KeyValuePair<string, string>> _oErrorList = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Exposed through WarningList; no method in this class adds to it.
        /// </summary>
        protected List<KeyValuePair<string, string>> _oWarningList = new List<KeyValuePair<string, string>>();

        #endregion

        #region Getters/Setters

        /// <summary>
        /// Liste des erreurs de parse
        /// </summary>
        public virtual List<KeyValuePair<string, string>> ErrorList { get { return _oErrorList; } }
        /// <summary>
        /// Liste des warnings de parse
        /// </summary>
        public virtual List<KeyValuePair<string, string>> WarningList { get { return _oWarningList; } }
        #endregion
        
        #region Méthodes
        /// <summary>
        /// Teste la validité de l'entité
        /// </summary>
        /// <returns>Vrai si l'entité est valide</returns>
        public virtual bool isValid()
        {
            // The default accepts every instance. The loaders reach an override only after parsing
            // succeeded, because the && in their return skips it otherwise.
            return true;
        }

        /// <summary>
        /// Donne la liste des noms de champs
        /// </summary>
        /// <returns>List des noms de champs</returns>
        public List<string> giveFieldnames()
        {
            List<string> oList = new List<string>();
            Type objectType = this.GetType();
            // Names keep their declared casing and come in the order reflection returns them;
            // toXml writes the same set and isEmpty inspects it.
            foreach (FieldInfo info in objectType.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                oList.Add(info.Name);
            }
            return oList;
        }

        /// <summary>
        /// Indique si l'instance est vide (pas de référence dans les champs)
        /// </summary>
        /// <returns>Vrai si l'instance est vide</returns>
        public bool isEmpty()
        {
            // Starts true and turns false at the first field holding a meaningful value, so an
            // instance with no public fields counts as empty.
            bool boRetour = true;
            Type objectType = this.GetType();
            foreach (FieldInfo info in objectType.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string sFieldName = info.Name;
                FieldInfo oFieldInfo = objectType.GetField(sFieldName);
                object oValue = oFieldInfo.GetValue(this);
                if(oValue != null)
                {
                    string sValue = oValue.ToString().Trim();
                    // A value is meaningful when its trimmed text is neither empty nor "0". An int
                    // 0, a double 0 or a blank string keep the instance empty, while "0.0", false
                    // or any DateTime do not, since their text is non-empty.
                    if(sValue.Length > 0 && sValue != "0")
                    {
                        boRetour = false;
                        break;
                    }
                }
            }
            return boRetour;
        }

        /// <summary>
        /// Edite la chaîne Xml complète 
        /// </summary>
        /// <returns>La chaîne Xml</returns>
        public string toXml()
        {
            // The output has the type's tag, then the items of the instance itself if it is a
            // list, then one child per public field, then the closing tag.
            StringBuilder sXmlString = new StringBuilder();
            Type objectType = this.GetType();

            // The root tag is the runtime type name upper-cased, so a class Ticket opens with
            // <TICKET>, while child tags keep the field's casing. load(XmlNode) still finds them
            // because it matches names ignoring case.
            sXmlString.Append("<").Append(objectType.Name.ToUpper());
            if (_xmlAttributs.Length > 0) sXmlString.Append(" ").Append(_xmlAttributs).Append(" ");
            sXmlString.AppendLine(">");

            // An instance that is itself a list writes each of its items as a nested element
            // before any of its fields.
            if (this is IList)
            {
                foreach (Object oObject in (IList)this)
                {
                    // Only direct subclasses of Base are accepted. An item whose base type is any
                    // other class, a grandchild of Base included, aborts the whole output with an
                    // exception.
                    if (oObject.GetType().BaseType != typeof(Base)) throw new Exception("Objet de type " + oObject.GetType().FullName + " non géré dans la liste");
                    sXmlString.Append(((Base)oObject).toXml());
                }
            }

            foreach (MemberInfo info in objectType.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string sFieldName = info.Name;
                FieldInfo oFieldInfo = objectType.GetField(sFieldName);
                // A field declared with a direct Base subclass type becomes that object's own
                // element, with no wrapper named after the field.
                if (oFieldInfo.FieldType.BaseType == typeof(Base))
                {
                    // The method is looked up on this instance's type but run on the field's
                    // value; this resolves because toXml is a public method inherited from Base by
                    // both.
                    string sXml = (string)objectType.InvokeMember(
                                      "toXml",
                                      BindingFlags.InvokeMethod,
                                      null, oFieldInfo.GetValue(this),
                                      null);
                    sXmlString.Append(sXml);
                }
                else if (oFieldInfo.GetValue(this) is IList)
                {
                    // A list-valued field gets a wrapper named after the field around its items'
                    // elements, and an empty list gives an empty wrapper.
                    sXmlString.Append("<").Append(sFieldName).Append(">");
                    foreach (Object oObject in (IList)oFieldInfo.GetValue(this))
                    {
                        if (oObject.GetType().BaseType != typeof(Base)) throw new Exception("Objet de type " + oObject.GetType().FullName + " non géré dans la liste");
                        string sXml = (string)objectType.InvokeMember(
                                          "toXml",
                                          BindingFlags.InvokeMethod,
                                          null, oObject,
                                          null);
                        sXmlString.Append(sXml);
                    }
                    sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                }
                else
                {
                    if (oFieldInfo.FieldType == typeof(DateTime))
                    {
                       sXmlString.Append("<").Append(sFieldName).Append(">");
                        // Only the date part is written, so the time of day is lost in the output.
                        sXmlString.Append(((DateTime)(oFieldInfo.GetValue(this))).ToString("yyyy-MM-dd"));
                       sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }
                    else if (oFieldInfo.FieldType == typeof(string))
                    {
                        string sString = Convert.ToString(oFieldInfo.GetValue(this));
                        // Null and empty strings produce no element at all, so loading the output
                        // back leaves such fields at whatever value they already had.
                        if (!string.IsNullOrEmpty(sString))
                        {
                            sXmlString.Append("<").Append(sFieldName).Append(">");
                            // CDATA lets the text hold < and & without escaping; a "]]>" in the
                            // text is split over two sections.
                            sXmlString.Append("<![CDATA[").Append(sString.Replace("]]>", "]]]]><![CDATA[>")).Append("]]>");
                            sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                        }
                    }
                    else if (oFieldInfo.FieldType == typeof(double) || oFieldInfo.FieldType == typeof(float))
                    {
                        // double and float are formatted with the current culture and then get its
                        // decimal separator swapped for a dot. In a culture using a comma, 3.5
                        // first prints as "3,5" and is written as 3.5.
                        sXmlString.Append("<").Append(sFieldName).Append(">");
                        //Le séparateur décimal est écrit au format des US
                        sXmlString.Append(oFieldInfo.GetValue(this).ToString().Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));
                        sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }
                    else
                    {
                        // Every other type, int and decimal included, is written with its plain
                        // ToString.
                        sXmlString.Append("<").Append(sFieldName).Append(">");
                        sXmlString.Append(oFieldInfo.GetValue(this).ToString());
                        sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }

                }

            }
            // The closing tag repeats the upper-cased type name, followed by a line break like
            // each child element.
            sXmlString.Append("</").Append(objectType.Name.ToUpper()).AppendLine(">");
            return sXmlString.ToString();
        }

        /// <summary>
        /// Initialisations à partir d'un fichier CSV
        /// </summary>
        /// <param name="oCatalogHeaderList">Liste des noms de colonnes</param>
        /// <param name="oCatalogHeaderValues">Liste des valeurs par colonnes</param>
        /// <returns>Vrai si chargement OK</returns>
        public bool load(List<string> oCatalogHeaderList, List<string> oCatalogHeaderValues)
        {
            // Row loader: header and value lists are matched by index, so the header at position i
            // selects the field and the value at position i fills it.
            bool boRetour = true;
            try
            {
                Type objectType = this.GetType();
                for (int i = 0; i < oCatalogHeaderList.Count; i++)
                {
                    string sFieldName = oCatalogHeaderList[i];
                    // Headers match field names ignoring case. A header that names no field is
                    // skipped without any message, unlike in the XML loader, which reports it.
                    FieldInfo oFieldInfo = objectType.GetField(sFieldName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (oFieldInfo != null)
                    {
                        string sValue = "";
                        // For a row shorter than the header, each extra header that names a field
                        // adds a missing-value error; the value stays empty, so that field keeps
                        // its content.
                        if (i < oCatalogHeaderValues.Count) sValue = oCatalogHeaderValues[i];
                        else
                        {
                            _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " : valeur absente"));
                            boRetour = false;
                        }
                        // An empty value leaves the field untouched instead of resetting it, so
                        // defaults set by the derived class survive.
                        if (sValue.Length > 0)
                        {
                            if (oFieldInfo.FieldType == typeof(DateTime))
                            {
                                System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                                DateTime dtDate = DateTime.MinValue;
                                // A longer value is cut to its first 10 characters, so a date
                                // followed by a time part still parses and the time is dropped.
                                if (sValue.Length >= 10) sValue = sValue.Substring(0, 10);
                                // The yyyy-MM-dd form is tried first, then dd/MM/yyyy, both with
                                // the invariant culture. A value matching neither leaves the field
                                // unchanged and is recorded as an error.
                                if (DateTime.TryParseExact(sValue.Trim(), "yyyy-MM-dd", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate);
                                else
                                {
                                    if (DateTime.TryParseExact(sValue.Trim(), "dd/MM/yyyy", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate);
                                    else
                                    {
                                        _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " : la date n'est pas au format JJ/MM/AAAA ou AAAA-MM-JJ"));
                                        boRetour = false;
                                    }
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(double))
                            {
                                // Commas and dots are both rewritten to the current culture's
                                // decimal separator, so "2,5" and "2.5" both give 2.5 in any
                                // culture.
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                double dNum = 0;
                                // NumberStyles.Any with a null provider parses in the current
                                // culture and also accepts signs, exponents, currency symbols and
                                // surrounding spaces.
                                if (double.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oFieldInfo.SetValue(this, dNum);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(int))
                            {
                                int iNum = 0;
                                // The default integer style takes "12" or "-3", but rejects "1.0",
                                // which is then recorded as an error.
                                if (int.TryParse(sValue.Trim(), out iNum)) oFieldInfo.SetValue(this, iNum);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " n'est pas un nombre entier"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(string)) oFieldInfo.SetValue(this, sValue.Trim());
                            else throw new Exception(sFieldName + " est d'un type non géré");

                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException oException)
            {
                // Only this exception type becomes an error entry. The exception for an
                // unsupported field type, a decimal field for instance, leaves this method and
                // reaches the caller.
                _oErrorList.Add(new KeyValuePair<string, string>("", "Erreur à la lecture de la ligne : " + oException.Message));
                boRetour = false;
            }
            // isValid runs only when every column parsed, because && does not evaluate its right
            // side once boRetour is false.
            return boRetour && this.isValid();
        }

        /// <summary>
        /// Initialisations à partir d'un noeud Xml
        /// </summary>
        /// <param name="element">Noeud </param>
        /// <returns>Vrai si chargement OK</returns>
        public bool load(XmlNode element)
        {
            // Node loader: each child element is matched to a field by its tag name, and its text
            // is parsed according to the field's type. Failures are recorded rather than thrown.
            bool boRetour = true;
            // An enumerable instance is not parsed. The node is only kept in _xmlNode, and the
            // call reports success without calling isValid.
            if (this is IEnumerable)
            {
                _xmlNode = element;
                return true;
            }
            try
            {
                Type objectType = this.GetType();
                // Only child nodes are visited, so attributes of the element, such as those toXml
                // wrote from _xmlAttributs, are not read back.
                foreach (XmlNode node in element.ChildNodes)
                {
                    string sFieldName = node.Name;
                    FieldInfo oFieldInfo = objectType.GetField(sFieldName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (oFieldInfo == null)
                    {
                        // Unlike the row loader, an unmatched name is an error. This includes text
                        // or comment nodes sitting directly inside the element, whose names are
                        // #text and #comment.
                        _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " absent, non traité !"));
                        boRetour = false;
                    }
                    else
                    {
                        // InnerText is the node's text, CDATA markup removed, and for strings it
                        // is stored untrimmed.
                        string sValue = node.InnerText;
                        // An element with no text at all, such as <Name/>, leaves the field as it
                        // was; for a nested object this skips its load entirely.
                        if (sValue.Length > 0)
                        {
                            if (oFieldInfo.FieldType == typeof(DateTime))
                            {
                                System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                                DateTime dtDate = DateTime.MinValue;
                                // Dates follow the same rules as the row loader: at most 10
                                // characters are kept, then yyyy-MM-dd is tried before dd/MM/yyyy.
                                if (sValue.Length >= 10) sValue = sValue.Substring(0, 10);
                                if (DateTime.TryParseExact(sValue.Trim(), "yyyy-MM-dd", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate);
                                else
                                {
                                    if (DateTime.TryParseExact(sValue.Trim(), "dd/MM/yyyy", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate);
                                    else
                                    {
                                        _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " : la date n'est pas au format JJ/MM/AAAA ou AAAA-MM-JJ"));
                                        boRetour = false;
                                    }
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(double))
                            {
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                double dNum = 0;
                                if (double.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oFieldInfo.SetValue(this, dNum);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(decimal))
                            {
                                // decimal has a branch only in this loader and uses the same
                                // separator rewrite as double, so "12.50" and "12,50" both give
                                // 12.50m.
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                decimal dNum = 0;
                                if (decimal.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oFieldInfo.SetValue(this, dNum);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(int))
                            {
                                int iNum = 0;
                                if (int.TryParse(sValue.Trim(), out iNum)) oFieldInfo.SetValue(this, iNum);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " n'est pas un nombre entier"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.FieldType == typeof(string)) oFieldInfo.SetValue(this, sValue);
                            else if (oFieldInfo.FieldType.BaseType == typeof(Base))
                            {
                                // The child element is handed to load(XmlNode) on the object
                                // already held by the field, so that object must exist beforehand.
                                // Its errors stay in its own error list, and only its bool result
                                // is folded in here.
                                object[] oParam = new object[1];
                                oParam.SetValue(node, 0);
                                // Of the one-argument load overloads, the XmlNode argument selects
                                // load(XmlNode) rather than load(string).
                                boRetour &= (bool)objectType.InvokeMember("load",
                                                  BindingFlags.InvokeMethod,
                                                  null,
                                                  oFieldInfo.GetValue(this),
                                                  oParam);
                            }
                            else throw new Exception(sFieldName + " est d'un type non géré");

                        }
                    }
                }
            }
            catch (Exception oException)
            {
                // Any exception, including the unsupported-type one or a failure inside the nested
                // call, becomes a single error with an empty key. The remaining child nodes are
                // then not processed.
                _oErrorList.Add(new KeyValuePair<string, string>("", "Erreur à la lecture au noeud : " + oException.Message));
                boRetour = false;
            }
            // As in the row loader, isValid is reached only after a parse without failures.
            return boRetour && this.isValid();
        }


        /// <summary>
        /// Chargement Xml à l'aide d'un fichier
        /// </summary>
        /// <param name="sFileName">Chemin du fichier Xml</param>
        public void load(string sFileName)
        {
            XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched while loading.
            doc.XmlResolver = null;
            doc.Load(sFileName);
            // The bool result is not returned, so callers learn of parse failures through
            // ErrorList. A malformed or unreadable file instead throws from doc.Load.
            load(doc.DocumentElement);
        }

        /// <summary>
        /// Chargement Xml à l'aide d'une chaîne Xml
        /// </summary>
        /// <param name="sXml">Chaîne Xml</param>
        public void loadXml(string sXml)
        {
            XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(sXml);
            // This takes the same path as load(string), but from text in memory: malformed XML
            // throws from LoadXml, while content errors end up in ErrorList.
            load(doc.DocumentElement);
        }
        #endregion
    }
}

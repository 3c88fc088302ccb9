/*
 * Performs the same reflection-driven XML and row mapping as the field-based Base class, but over
 * public instance properties, so derived classes declare properties with getters and setters.
 * Because ErrorList and WarningList are themselves public properties, toXml and isEmpty skip them
 * by name. The row loader also accepts enum properties by constant name. Nested objects and list
 * items in toXml and load(XmlNode) must derive directly from the field-based Base class, not from
 * this one.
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
    /// Data must be exposed as public instance properties; public fields are not seen by any method
    /// here.
    /// </summary>
    public class BaseWithProperties : IValidable
    {
        #region Variables
        /// <summary>
        /// Raw text added inside the opening tag by toXml, padded with spaces; this class never
        /// sets it.
        /// </summary>
        protected string _xmlAttributs = "";
        /// <summary>
        /// Set only by load(XmlNode) on an enumerable instance; nothing in this class reads it.
        /// </summary>
        protected XmlNode _xmlNode = null;
        /// <summary>
        /// Each entry pairs a property name, or an empty key for a whole row or node, with a
        /// message. Nothing here clears the list, so entries from successive loads accumulate.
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
            // The default accepts everything. Overrides run only after a load parsed without
            // failures, because of the && in the loaders' return.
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
            // ErrorList and WarningList are public properties too, so unlike isEmpty and toXml
            // this list includes their names.
            foreach (PropertyInfo info in objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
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
            // The message lists must be excluded below because a List's ToString is its type name,
            // never empty, which would make every instance count as non-empty.
            bool boRetour = true;
            Type objectType = this.GetType();
            foreach (PropertyInfo info in objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                string sPropertyName = info.Name;
                PropertyInfo oPropertyInfo = objectType.GetProperty(sPropertyName);
                object oValue = oPropertyInfo.GetValue(this, null);
                // ErrorList and WarningList hold the parse messages, not data.
                if (oValue != null && sPropertyName != "ErrorList" && sPropertyName != "WarningList")
                {
                    string sValue = oValue.ToString().Trim();
                    // A value counts only if its trimmed text is neither empty nor "0": an int or
                    // double 0 and a blank string keep the instance empty.
                    if (sValue.Length > 0 && sValue != "0")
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
            // The output has the type's tag, then the instance's own list items, then one child
            // per public property except the two message lists.
            StringBuilder sXmlString = new StringBuilder();
            Type objectType = this.GetType();

            // The root tag is the type name upper-cased, and child tags keep the property's
            // casing.
            sXmlString.Append("<").Append(objectType.Name.ToUpper());
            if (_xmlAttributs.Length > 0) sXmlString.Append(" ").Append(_xmlAttributs).Append(" ");
            sXmlString.AppendLine(">");

            // An instance that is itself a list writes its items first; each item is cast to the
            // field-based Base and serialized by that class.
            if (this is IList)
            {
                foreach (Object oObject in (IList)this)
                {
                    // An item whose base type is not exactly Base, such as a BaseWithProperties
                    // subclass, aborts the output with an exception.
                    if (oObject.GetType().BaseType != typeof(Base)) throw new Exception("Objet de type " + oObject.GetType().FullName + " non géré dans la liste");
                    sXmlString.Append(((Base)oObject).toXml());
                }
            }

            foreach (MemberInfo info in objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                string sFieldName = info.Name;
                // The two message lists must be skipped because their values are lists. They would
                // otherwise get a wrapper element and reach the Base check below, which throws as
                // soon as a list holds an entry.
                PropertyInfo oFieldInfo = objectType.GetProperty(sFieldName);
                // ErrorList and WarningList hold the parse messages, not data: they are not written.
                if (sFieldName == "ErrorList" || sFieldName == "WarningList") continue;
                // A property declared with a direct Base subclass type is written as that object's
                // own element, with no wrapper named after the property.
                if (oFieldInfo.PropertyType.BaseType == typeof(Base))
                {
                    // The method is looked up on the field-based Base type and run on the
                    // property's value, which the type check above guarantees to be a Base.
                    string sXml = (string)typeof(Base).InvokeMember(
                                      "toXml",
                                      BindingFlags.InvokeMethod,
                                      null, oFieldInfo.GetValue(this, null),
                                      null);
                    sXmlString.Append(sXml);
                }
                else if (oFieldInfo.GetValue(this, null) is IList)
                {
                    // A list property gets a wrapper named after it around its items' elements,
                    // and an empty list gives an empty wrapper.
                    sXmlString.Append("<").Append(sFieldName).Append(">");
                    foreach (Object oObject in (IList)oFieldInfo.GetValue(this, null))
                    {
                        if (oObject.GetType().BaseType != typeof(Base)) throw new Exception("Objet de type " + oObject.GetType().FullName + " non géré dans la liste");
                        string sXml = (string)typeof(Base).InvokeMember(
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
                    if (oFieldInfo.PropertyType == typeof(DateTime))
                    {
                        sXmlString.Append("<").Append(sFieldName).Append(">");
                        // Only the date part is written; the time of day is lost.
                        sXmlString.Append(((DateTime)(oFieldInfo.GetValue(this, null))).ToString("yyyy-MM-dd"));
                        sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }
                    else if (oFieldInfo.PropertyType == typeof(string))
                    {
                        string sString = Convert.ToString(oFieldInfo.GetValue(this, null));
                        // A null or empty string writes no element, so a later load leaves that
                        // property unchanged.
                        if (!string.IsNullOrEmpty(sString))
                        {
                            sXmlString.Append("<").Append(sFieldName).Append(">");
                            // A "]]>" in the text is split over two CDATA sections.
                            sXmlString.Append("<![CDATA[").Append(sString.Replace("]]>", "]]]]><![CDATA[>")).Append("]]>");
                            sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                        }
                    }
                    else if (oFieldInfo.PropertyType == typeof(double) || oFieldInfo.PropertyType == typeof(float))
                    {
                        // The number is formatted in the current culture and its decimal separator
                        // replaced by a dot; in a comma culture, 0.25 first prints "0,25" and is
                        // written as 0.25.
                        sXmlString.Append("<").Append(sFieldName).Append(">");
                        //Le séparateur décimal est écrit au format des US
                        sXmlString.Append(oFieldInfo.GetValue(this, null).ToString().Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));
                        sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }
                    else
                    {
                        // Every other type, int, decimal and enums included, is written with its
                        // plain ToString.
                        sXmlString.Append("<").Append(sFieldName).Append(">");
                        sXmlString.Append(oFieldInfo.GetValue(this, null).ToString());
                        sXmlString.Append("</").Append(sFieldName).AppendLine(">");
                    }

                }

            }
            // The closing tag repeats the upper-cased type name.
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
            // Row loader: header i names the property and value i fills it, so both lists must be
            // in the same column order.
            bool boRetour = true;
            try
            {
                Type objectType = this.GetType();
                for (int i = 0; i < oCatalogHeaderList.Count; i++)
                {
                    string sFieldName = oCatalogHeaderList[i];
                    // Property names match ignoring case. A header naming no property is ignored
                    // without a message.
                    PropertyInfo oFieldInfo = objectType.GetProperty(sFieldName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (oFieldInfo != null)
                    {
                        string sValue = "";
                        // When a row is shorter than the header, each extra header that names a
                        // property records a missing-value error, and the property is left as it
                        // was.
                        if (i < oCatalogHeaderValues.Count) sValue = oCatalogHeaderValues[i];
                        else
                        {
                            _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " : valeur absente"));
                            boRetour = false;
                        }
                        // An empty value leaves the property unchanged instead of clearing it.
                        if (sValue.Length > 0)
                        {
                            if (oFieldInfo.PropertyType == typeof(DateTime))
                            {
                                System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                                DateTime dtDate = DateTime.MinValue;
                                // At most the first 10 characters are kept, so a trailing time
                                // part is dropped before parsing.
                                if (sValue.Length >= 10) sValue = sValue.Substring(0, 10);
                                // yyyy-MM-dd is tried first, then dd/MM/yyyy, in the invariant
                                // culture; a value matching neither is recorded as an error.
                                if (DateTime.TryParseExact(sValue.Trim(), "yyyy-MM-dd", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate, null);
                                else
                                {
                                    if (DateTime.TryParseExact(sValue.Trim(), "dd/MM/yyyy", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oFieldInfo.SetValue(this, dtDate, null);
                                    else
                                    {
                                        _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Champ " + sFieldName + " : la date n'est pas au format JJ/MM/AAAA ou AAAA-MM-JJ"));
                                        boRetour = false;
                                    }
                                }
                            }
                            else if (oFieldInfo.PropertyType == typeof(double))
                            {
                                // Both comma and dot become the current culture's separator, so
                                // "7,5" and "7.5" both parse as 7.5.
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                double dNum = 0;
                                // NumberStyles.Any with a null provider uses the current culture
                                // and also accepts signs, exponents and currency symbols.
                                if (double.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oFieldInfo.SetValue(this, dNum, null);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.PropertyType == typeof(int))
                            {
                                int iNum = 0;
                                // The default integer style accepts an optional sign, so "-4"
                                // parses but "4.0" is recorded as an error.
                                if (int.TryParse(sValue.Trim(), out iNum)) oFieldInfo.SetValue(this, iNum, null);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " n'est pas un nombre entier"));
                                    boRetour = false;
                                }
                            }
                            else if (oFieldInfo.PropertyType == typeof(string)) oFieldInfo.SetValue(this, sValue.Trim(), null);
                            else if (oFieldInfo.PropertyType.IsEnum)
                            {
                                // Enums are matched by constant name, ignoring case and
                                // surrounding spaces: " gold " selects Gold, while numeric text
                                // such as "2" matches no name.
                                bool found = false;
                                // test toutes les valeurs de l'ennumération
                                FieldInfo[] aEnumFields = oFieldInfo.PropertyType.GetFields();
                                // GetFields with default flags returns the enum's public static
                                // constants plus its public instance value__ field, which the
                                // check below skips.
                                foreach (FieldInfo enumInfo in aEnumFields)
                                {
                                    // on part à chaque tour du tableau à la valeur "value__" qui ne nous intéresse pas
                                    if (enumInfo.Name.Equals("value__"))
                                    {
                                        continue;
                                    }

                                    // on compare le nom de la constante
                                    if (String.Compare(sValue.Trim(), enumInfo.Name, true) == 0)
                                    {
                                        // GetRawConstantValue yields the constant's underlying
                                        // numeric value, and that value is what gets passed to the
                                        // setter.
                                        oFieldInfo.SetValue(this, enumInfo.GetRawConstantValue(), null);
                                        found = true;
                                        break;
                                    }
                                }


                                // When no name matches, the property is left as it was and an
                                // error is recorded.
                                if (!found)
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sFieldName, "Colonne " + sFieldName + " n'est pas une valeur acceptée"));
                                    boRetour = false;
                                }
                            }
                            else throw new Exception(sFieldName + " est d'un type non géré");

                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException oException)
            {
                // Only ArgumentOutOfRangeException is caught here. The exception for an
                // unsupported property type, decimal included, leaves this method and reaches the
                // caller.
                _oErrorList.Add(new KeyValuePair<string, string>("", "Erreur à la lecture de la ligne : " + oException.Message));
                boRetour = false;
            }
            // isValid is evaluated only when every column parsed, since && stops at a false
            // boRetour.
            return boRetour && this.isValid();
        }

        /// <summary>
        /// Initialisations à partir d'un noeud Xml
        /// </summary>
        /// <param name="element">Noeud </param>
        /// <returns>Vrai si chargement OK</returns>
        public bool load(XmlNode element)
        {
            // Node loader: each child element is matched to a property by tag name and its text is
            // parsed according to the property's type.
            bool boRetour = true;
            // An enumerable instance only keeps the node in _xmlNode and reports success, without
            // parsing or calling isValid.
            if (this is IEnumerable)
            {
                _xmlNode = element;
                return true;
            }
            try
            {
                Type objectType = this.GetType();
                // Only child nodes are read, so attributes on the element are not restored.
                foreach (XmlNode node in element.ChildNodes)
                {
                    string sPropertyName = node.Name;
                    // Matching ignores case, so an element named errorlist or warninglist finds
                    // those properties. Their list type then falls through to the unsupported-type
                    // exception, which is caught below.
                    PropertyInfo oPropertyInfo = objectType.GetProperty(sPropertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (oPropertyInfo == null)
                    {
                        // An unmatched name is an error here, including text or comment nodes
                        // placed directly in the element, whose names are #text and #comment.
                        _oErrorList.Add(new KeyValuePair<string, string>(sPropertyName, "Champ " + sPropertyName + " absent, non traité !"));
                        boRetour = false;
                    }
                    else
                    {
                        // InnerText is the node's text, CDATA markup removed, stored untrimmed for strings.
                        string sValue = node.InnerText;
                        // An element with no text, or a nested object element with no text
                        // anywhere inside it, leaves the property unchanged.
                        if (sValue.Length > 0)
                        {
                            if (oPropertyInfo.PropertyType == typeof(DateTime))
                            {
                                System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                                DateTime dtDate = DateTime.MinValue;
                                // Dates follow the same rules as in the row loader: at most 10
                                // characters, then yyyy-MM-dd before dd/MM/yyyy.
                                if (sValue.Length >= 10) sValue = sValue.Substring(0, 10);
                                if (DateTime.TryParseExact(sValue.Trim(), "yyyy-MM-dd", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oPropertyInfo.SetValue(this, dtDate, null);
                                else
                                {
                                    if (DateTime.TryParseExact(sValue.Trim(), "dd/MM/yyyy", invariantCulture, System.Globalization.DateTimeStyles.None, out dtDate)) oPropertyInfo.SetValue(this, dtDate, null);
                                    else
                                    {
                                        _oErrorList.Add(new KeyValuePair<string, string>(sPropertyName, "Champ " + sPropertyName + " : la date n'est pas au format JJ/MM/AAAA ou AAAA-MM-JJ"));
                                        boRetour = false;
                                    }
                                }
                            }
                            else if (oPropertyInfo.PropertyType == typeof(double))
                            {
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                double dNum = 0;
                                if (double.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oPropertyInfo.SetValue(this, dNum, null);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sPropertyName, "Champ " + sPropertyName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oPropertyInfo.PropertyType == typeof(decimal))
                            {
                                // decimal is handled only by this loader, with the same separator
                                // rewrite as double, so "3,10" gives 3.10m.
                                sValue = sValue.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                sValue = sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                decimal dNum = 0;
                                if (decimal.TryParse(sValue.Trim(), System.Globalization.NumberStyles.Any, null, out dNum)) oPropertyInfo.SetValue(this, dNum, null);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sPropertyName, "Champ " + sPropertyName + " n'est pas un nombre décimal"));
                                    boRetour = false;
                                }
                            }
                            else if (oPropertyInfo.PropertyType == typeof(int))
                            {
                                int iNum = 0;
                                // The text is trimmed before parsing, so " 8 " gives 8.
                                if (int.TryParse(sValue.Trim(), out iNum)) oPropertyInfo.SetValue(this, iNum, null);
                                else
                                {
                                    _oErrorList.Add(new KeyValuePair<string, string>(sPropertyName, "Champ " + sPropertyName + " n'est pas un nombre entier"));
                                    boRetour = false;
                                }
                            }
                            else if (oPropertyInfo.PropertyType == typeof(string)) oPropertyInfo.SetValue(this, sValue, null);
                            else if (oPropertyInfo.PropertyType.BaseType == typeof(Base))
                            {
                                // The child element is passed to load(XmlNode) on the object the
                                // property already holds, so that object must exist beforehand.
                                // Its errors stay in its own list, and only its bool result is
                                // combined here.
                                object[] oParam = new object[1];
                                oParam.SetValue(node, 0);
                                // The XmlNode argument selects load(XmlNode) among the field-based
                                // Base class's one-argument load overloads. Enum properties have
                                // no branch in this loader and end in the unsupported-type
                                // exception.
                                boRetour &= (bool)typeof(Base).InvokeMember("load",
                                                  BindingFlags.InvokeMethod,
                                                  null,
                                                  oPropertyInfo.GetValue(this, null),
                                                  oParam);
                            }
                            else throw new Exception(sPropertyName + " est d'un type non géré");

                        }
                    }
                }
            }
            catch (Exception oException)
            {
                // Any exception becomes one error with an empty key, and the remaining child nodes
                // are skipped because the loop is left.
                _oErrorList.Add(new KeyValuePair<string, string>("", "Erreur à la lecture au noeud : " + oException.Message));
                boRetour = false;
            }
            // isValid runs only after a parse without failures.
            return boRetour && this.isValid();
        }

        #endregion
    }

}

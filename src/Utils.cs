/*
 * Gathers static helpers. DbUtils builds typed ADO.NET command parameters, and Utils handles enum
 * reflection and parsing, registry lookups of install locations, hex and comma-separated
 * conversions, a next-free-file-name search and light text clean-up. None of them keep shared
 * state. The location helpers read through RegistryUtils.GetStringValue, which returns the given
 * default when a value cannot be read, and GetOfficeAppServerIni builds on
 * GetClinicalServerLocation.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using System.Reflection;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Renmera.Common
{
    public class DbUtils
    {
        /// <summary>
        /// Matches on the full type name, so only the eight listed types map directly; others such
        /// as byte, float or Guid map to DbType.Object.
        /// </summary>
        public static System.Data.DbType TypeToDbType(System.Type T)
        {
            // Return correct DbType T
            switch (T.FullName)
            {
                case "System.Int64":
                    return DbType.Int64;
                case "System.Int32":
                    return DbType.Int32;
                case "System.Int16":
                    return DbType.Int16;
                case "System.Decimal":
                    return DbType.Decimal;
                case "System.Double":
                    return DbType.Double;
                case "System.Boolean":
                    return DbType.Boolean;
                case "System.String":
                    return DbType.String;
                case "System.DateTime":
                    return DbType.DateTime;
                default:
                    return DbType.Object;
            }
        }

        public static void AddParameter<T>(DbCommand cmd, string parameterName, T parameterValue)
        {
            // Create DbParameter object
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = parameterName;

            // Assign DBType corresponding to the value's type.
            if (parameterValue != null)
            {
                // The DbType comes from the runtime type, so a boxed Nullable<int> reports int and
                // gets Int32; a null value leaves DbType at the provider's default.
                parameter.DbType = TypeToDbType(parameterValue.GetType());
            }

            // Null becomes DBNull.Value, which ADO.NET uses to send SQL NULL.
            parameter.Value = (object)parameterValue ?? DBNull.Value;

            // Add parameter to the collection
            cmd.Parameters.Add(parameter);
        }
    }

    public class Utils
    {
        public static T GetAttributeValue<T>(Enum @enum) where T : Attribute
        {
            T attribute = default(T);

            if (@enum != null)
            {
                // The field is looked up by the enum's ToString name; a combined flags value such
                // as "A, B" or an undefined number matches no field, so null is returned.
                FieldInfo info = @enum.GetType().GetField(@enum.ToString());

                if (info != null)
                {
                    // Only the first attribute of type T declared on the field is returned.
                    T[] attributes = info.GetCustomAttributes(typeof(T), false) as T[];
                    if (attributes != null && attributes.Length > 0)
                    {
                        attribute = attributes[0];
                    }
                }
            }
            
            return attribute;
        }

        /// <summary>
        /// enumVal supplies the enum type and receives the match: the first member in value order
        /// whose attribute property named attrName equals attrValue (case-sensitive) wins, and on
        /// false enumVal is left unchanged.
        /// </summary>
        public static bool GetEnumWithAttributeOf<TAttribute>(string attrName, string attrValue, ref Enum enumVal) 
            where TAttribute: Attribute
        {
            if (!String.IsNullOrEmpty(attrName) && !String.IsNullOrEmpty(attrValue))
            {
                foreach (Enum val in Enum.GetValues(enumVal.GetType()))
                {
                    TAttribute attribute = Utils.GetAttributeValue<TAttribute>(val);
                    if (attribute != null)
                    {
                        // attrName must name a string property of the attribute; a missing
                        // property leaves prop null and a non-string one fails the cast, and both
                        // throw.
                        var prop = attribute.GetType().GetProperty(attrName);
                        string currentVal = (string)prop.GetValue(attribute, null);
                        if (!string.IsNullOrEmpty(currentVal) && attrValue.Equals(currentVal))
                        {
                            enumVal = val;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static string GetClinicalServerLocation()
        {
          
            string value = RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Clinical Server", "Location", "");
            // One trailing backslash is stripped so callers can append a separator; a missing
            // value gives "".
            if (value.EndsWith(@"\"))
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }

        public static bool YNToBoolean(string status, bool defaultParam)
        {
            bool ret = defaultParam;

            // A null status throws here; a blank or whitespace-only value returns defaultParam.
            if (status.Trim().Equals(""))
            {
                return ret;
            }

            // Only the first, untrimmed character counts: "yes" gives true, "No" gives false, and
            // " Y" falls back to defaultParam.
            char c = status[0];
            c = char.ToUpper(c);
            if (c.Equals('N'))
            {
                return false;
            }
            else if (c.Equals('Y'))
            {
                return true;
            }

            return defaultParam;
        }

        public static bool YNToBoolean(string status)
        {
            return YNToBoolean(status, false);
        }


        #region Registry
        public static string GetOfficeServerLocation()
        {
            string value = RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Office Instances", "OfficeServerLocation", "");
            if (value.EndsWith(@"\"))
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }

        public static List<string> GetOfficeClientLocation()
        {
            // Count defaults to "1" when absent; int.Parse throws if it is not a number, and 0
            // yields an empty list.
            int OfficeClientCount = int.Parse(RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Office Instances", "Count", "1"));
            
            List<string> lstOfficeClient = new List<string>();

            for (int i = 1; i <= OfficeClientCount; i++)
            {
                // Values are named "1" up to Count, and each missing one is added as the string
                // "1".
                lstOfficeClient.Add(RegistryUtils.GetStringValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Office Instances", i.ToString(), "1"));
            }

            return lstOfficeClient;
        }
        #endregion

        public static string GetOfficeAppServerIni()
        {
            // If the clinical location is empty, Path.Combine yields just the file name.
            return Path.Combine(Utils.GetClinicalServerLocation(), "CRS_App_Server.ini");
        }

        /// <summary>
        /// Converts a string to its underlying enumeration value.
        /// </summary>
        /// <typeparam name="T">The enumeration of the string that will be converted.</typeparam>
        /// <param name="enumString">The enumeration string to convert to an enumeration value.</param>
        /// <returns>The enumeration of the specified type.  Throws an exception if the string is not valid.</returns>
        public static T ConvertStringToEnum<T>(string enumString)
        {
            try
            {
                // The last argument makes matching case-insensitive, so "red" parses to Red;
                // numeric strings also parse, even with no named member.
                return (T)Enum.Parse(typeof(T), enumString, true);
            }
            catch(Exception ex)
            {
                T entityType = default(T);
                // For an enum T, default(T) boxes its zero value, so GetType().Name gives the
                // enum's name for the message.
                string message = string.Format("'{0}' is not a valid enumeration of '{1}'", enumString, entityType.GetType().Name);
                throw new Exception(message, ex); 
            }  
        }

        public static T NumToEnum<T>(int number)
        {
            // There is no range check, so an int with no named member still becomes a value of T.
            return (T)Enum.ToObject(typeof(T), number);
        }

        public static byte[] HexToByte(string hex)
        {
            // Each pair of hex digits becomes one byte, e.g. "4A0f" gives {0x4A, 0x0F}; an odd
            // length throws on the final single-character pair.
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i = i + 2)
            {
                result[i/2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return result;
        }

        public static string HexToString(string hex)
        {
            // ASCII decoding turns any byte above 0x7F into '?'.
            return System.Text.Encoding.ASCII.GetString(HexToByte(hex));
        }

        /// <summary>
        /// pattern needs a {0} index placeholder. The search assumes indexed files exist as a run
        /// from 1 and returns the index just after the run.
        /// </summary>
        public static string GetNextFilename(string pattern)
        {
            string tmp = string.Format(pattern, 1);

            if (tmp == pattern)
            {
                throw new ArgumentException("The pattern must include an index place-holder", "pattern");
            }

            if (!File.Exists(tmp))
            {
                return tmp; // short-circuit if no matches
            }

            int min = 1, max = 2; // min is inclusive, max is exclusive/untested

            // Doubling finds a missing upper bound, and binary search then narrows to adjacent
            // indices where min exists and max does not. With files 1 to 5, max goes 2, 4, 8;
            // pivots 6 (missing) and 5 (present) leave min 5 and max 6, so index 6 is returned.
            while (File.Exists(string.Format(pattern, max)))
            {
                min = max;
                max *= 2;
            }

            while (max != min + 1)
            {
                int pivot = (max + min) / 2;
                if (File.Exists(string.Format(pattern, pivot)))
                {
                    min = pivot;
                }
                else
                {
                    max = pivot;
                }
            }

            return string.Format(pattern, max);
        }
        
        public static string GetElementValueOrNull(XElement element)
        {
            // Returns trimmed text, or null when the element is missing or holds only whitespace.
            if(element != null && element.Value.Trim() != string.Empty)
            {
                return element.Value.Trim();
            }
            
            return null;
        }

        /// <summary>
        /// Converts a <c>string</c> to an array of <c>Int</c> splitting on commas
        /// </summary>
        /// <param name="param">The string to split</param>
        /// <returns><c>int[]</c> containing single integer values</returns>
        public static int[] IntArrayFromString(string param)
        {
            List<int> paramids = new List<int>();

            if (!string.IsNullOrEmpty(param))
            {
                char[] delim = { ',' };
                string[] providerList = param.Split(delim);
                // Empty pieces such as in "1,,2" are skipped, giving [1, 2]; a piece of only
                // spaces or a non-number makes Int32.Parse throw FormatException.
                paramids.AddRange(
                    from s in providerList
                    where s != String.Empty
                        select Int32.Parse(s)
                   );
            }
            return paramids.ToArray();           
           
        }

        public static string CsvStringFromIntArray(int[] ids)
        {
            StringBuilder result = new StringBuilder();
            // Each id is written followed by a comma and the last comma is then removed, so {3, 7}
            // gives "3,7" and an empty array gives "".
            foreach (int id in ids)
            {
                result.Append(id).Append(",");
            }
            if (result.Length > 0)
            {
                result.Remove(result.Length - 1,1);
            }

            return result.ToString();
        }

        public static bool IsDateTime(string txtDate, string dateTimeFormat)
        {
            DateTime tempDate;

            // A null provider means the current culture, and the text must match the format
            // exactly.
            return DateTime.TryParseExact(txtDate, dateTimeFormat, null, DateTimeStyles.None, out tempDate);
        }

        public static String RemoveHTMLTags(String param)
        {
            String result = param;

            // Each pass removes the first '<' through the next '>', e.g. "a<b>c</b>" becomes "ac";
            // an unclosed '<' ends the loop and stays, along with any later tags.
            while (result.IndexOf("<") != -1)
            {
                int startTagPos = result.IndexOf("<");
                int endTagPos = result.IndexOf(">", startTagPos);
                if (endTagPos == -1)
                {
                    break; // an unclosed tag stays as it is
                }
                int oldlength = result.Length;

                result = result.Remove(startTagPos, endTagPos - startTagPos + 1);

                if (oldlength == result.Length)
                {
                    break;
                }
            }

            // "&nbsp;" entities, doubled single quotes and line feeds are deleted outright rather
            // than replaced by spaces; carriage returns remain.
            result = result.Replace("&nbsp;", null);
            result = result.Replace("''", null);
            result = result.Replace("\n", null);
            return result;
        }
    }
}

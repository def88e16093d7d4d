/*
 * Covers the small helpers of Renmera.Common with inputs built in memory or in a fresh temp
 * folder. The SqlCommand is never connected; it only holds the parameters under test. Enum lookups
 * use the nested Colour type, and file-name tests clean up their folder in a finally block.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Renmera.Common.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Red and Blue carry Description attributes and Green has none, so lookups can be checked
        /// both with and without an attribute.
        /// </summary>
        public enum Colour
        {
            [Description("red colour")] Red = 1,
            [Description("blue colour")] Blue = 2,
            Green = 3,
        }

        [Fact]
        public void HashesWithMD5()
        {
            // The upper-case hex MD5 digest of the standard test input "abc".
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encryption.CalculateMD5Hash("abc"));
        }

        [Fact]
        public void ToggleCryptsAPassword()
        {
            // 'a' ^ '"' is 'C'; 'a' ^ '|' falls outside the printable range and stays
            Assert.Equal("Ca", Encryption.ToggleCrypt("aa"));
            // Applying ToggleCrypt twice returns the original text.
            Assert.Equal("Secret123", Encryption.ToggleCrypt(Encryption.ToggleCrypt("Secret123")));
        }

        [Fact]
        public void AddsTypedParameters()
        {
            SqlCommand command = new SqlCommand();
            DbUtils.AddParameter(command, "@id", 5L);
            DbUtils.AddParameter(command, "@name", "Renmera");
            // A null value becomes DBNull.Value. The explicit type argument is needed because null
            // alone gives no T.
            DbUtils.AddParameter<string>(command, "@none", null);

            Assert.Equal(DbType.Int64, command.Parameters["@id"].DbType);
            Assert.Equal(5L, command.Parameters["@id"].Value);
            Assert.Equal(DbType.String, command.Parameters["@name"].DbType);
            Assert.Equal(DBNull.Value, command.Parameters["@none"].Value);
            Assert.Equal(DbType.DateTime, DbUtils.TypeToDbType(typeof(DateTime)));
            // A type with no mapping, such as Guid, falls back to DbType.Object.
            Assert.Equal(DbType.Object, DbUtils.TypeToDbType(typeof(Guid)));
        }

        [Fact]
        public void FindsEnumsByAttributeNameAndNumber()
        {
            Assert.Equal("blue colour", Utils.GetAttributeValue<DescriptionAttribute>(Colour.Blue).Description);
            // A member without the attribute gives null.
            Assert.Null(Utils.GetAttributeValue<DescriptionAttribute>(Colour.Green));

            Enum found = Colour.Red;
            // On a match the method returns true and sets found to the member whose Description
            // property equals the text.
            Assert.True(Utils.GetEnumWithAttributeOf<DescriptionAttribute>("Description", "blue colour", ref found));
            Assert.Equal(Colour.Blue, found);
            Assert.False(Utils.GetEnumWithAttributeOf<DescriptionAttribute>("Description", "green colour", ref found));
            // An empty text matches nothing, not even Green, which has no attribute.
            Assert.False(Utils.GetEnumWithAttributeOf<DescriptionAttribute>("Description", "", ref found));

            // Name matching ignores case. An unknown name throws a plain Exception with the
            // message checked below.
            Assert.Equal(Colour.Green, Utils.ConvertStringToEnum<Colour>("green"));
            Exception ex = Assert.Throws<Exception>(() => Utils.ConvertStringToEnum<Colour>("purple"));
            Assert.Equal("'purple' is not a valid enumeration of 'Colour'", ex.Message);
            Assert.Equal(Colour.Blue, Utils.NumToEnum<Colour>(2));
        }

        [Fact]
        public void ConvertsValues()
        {
            // "yes" is true. "No" is false even when the default is true. Blank or unrecognised
            // text gives the default, which is false when omitted.
            Assert.True(Utils.YNToBoolean("yes"));
            Assert.False(Utils.YNToBoolean("No", true));
            Assert.True(Utils.YNToBoolean(" ", true));
            Assert.True(Utils.YNToBoolean("x", true));
            Assert.False(Utils.YNToBoolean("x"));

            Assert.Equal(new byte[] { 0x0a, 0xff }, Utils.HexToByte("0aff"));
            Assert.Equal("ABC", Utils.HexToString("414243"));

            // Empty items between commas are skipped, and null gives an empty array. The reverse
            // joins the numbers with commas and no spaces.
            Assert.Equal(new[] { 1, 2, 30 }, Utils.IntArrayFromString("1,,2,30"));
            Assert.Empty(Utils.IntArrayFromString(null));
            Assert.Equal("1,2,30", Utils.CsvStringFromIntArray(new[] { 1, 2, 30 }));
            Assert.Equal("", Utils.CsvStringFromIntArray(new int[0]));

            Assert.True(Utils.IsDateTime("13/12/2026", "dd/MM/yyyy"));
            // The format must match and the date must exist, so 31 February is refused.
            Assert.False(Utils.IsDateTime("31/02/2026", "dd/MM/yyyy"));

            // &nbsp; is removed rather than turned into a space, and the trailing newline goes. A
            // lone < or > without a matching partner is kept as text.
            Assert.Equal("ab", Utils.RemoveHTMLTags("<p>a&nbsp;<b>b</b></p>\n"));
            Assert.Equal("1 > 0 x", Utils.RemoveHTMLTags("1 > 0 <b>x</b>"));
            Assert.Equal("x < 1", Utils.RemoveHTMLTags("<b>x < 1"));

            // The value is trimmed, and an element that is only whitespace, or no element at all,
            // gives null.
            Assert.Equal("x", Utils.GetElementValueOrNull(new XElement("a", " x ")));
            Assert.Null(Utils.GetElementValueOrNull(new XElement("a", " ")));
            Assert.Null(Utils.GetElementValueOrNull(null));
        }

        [Fact]
        public void GivesTheNextFreeFilename()
        {
            string folder = Path.Combine(Path.GetTempPath(), "next-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string pattern = Path.Combine(folder, "log-{0}.txt");
                // The number goes in through {0}. In an empty folder the first candidate, 1, is
                // returned.
                Assert.Equal(string.Format(pattern, 1), Utils.GetNextFilename(pattern));
                for (int i = 1; i <= 5; i++)
                {
                    File.WriteAllText(string.Format(pattern, i), "");
                }
                // With log-1 to log-5 present the answer is 6. A pattern without {0} throws
                // ArgumentException.
                Assert.Equal(string.Format(pattern, 6), Utils.GetNextFilename(pattern));
                Assert.Throws<ArgumentException>(() => Utils.GetNextFilename(Path.Combine(folder, "log.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ThreadSafeDictionaryHoldsValues()
        {
            ThreadSafeDictionary<string, int> dictionary = new ThreadSafeDictionary<string, int>();
            dictionary["a"] = 1;
            dictionary["a"] = 2;
            int value;

            Assert.Equal(2, dictionary["a"]);
            // A missing key reads as default(int), which is 0, instead of throwing.
            Assert.Equal(0, dictionary["missing"]);
            Assert.True(dictionary.TryGetValue("a", out value));
            Assert.Equal(new[] { "a" }, dictionary.Keys);
            foreach (string key in dictionary.Keys)
            {
                dictionary[key + "2"] = 3; // the keys are a copy that a write leaves alone
            }
            Assert.True(dictionary.Remove("a"));
            Assert.False(dictionary.TryGetValue("a", out value));
        }

        [Fact]
        public void CopiesAStreamWithABuffer()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6, 7 };
            MemoryStream destination = new MemoryStream();
            // The 3-byte buffer is smaller than the 7 bytes, so the copy takes three reads (3, 3
            // and 1 bytes) and must still deliver everything in order.
            StreamExtensions.CopyTo(new MemoryStream(data), destination, 3);
            Assert.Equal(data, destination.ToArray());
        }

        [Fact]
        public void RenmeraExceptionCarriesACode()
        {
            Assert.Equal("E42", new RenmeraException("E42", "failed").Code);
            // Without a code argument the code is the empty string.
            Assert.Equal("", new RenmeraException("failed").Code);
        }
    }
}

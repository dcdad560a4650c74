/*
 * Tests the UserManagement helpers that need no database or network: password generation, password
 * encoding and encryption, XML conversion, number, mail and phone checks, elapsed-time text,
 * chunking, script building, link and language conversion, and exception serialization. Every fact
 * calls one shared UM instance, sets whatever instance settings the method reads right before the
 * call, and then checks the exact text or values it returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Xml.Linq;
using UMS.Common;
using UMS.Data.Controllers;
using Xunit;
using UM = UserManagement.UserManagement;

namespace UMS.Tests.Offline
{
    public class OfflineTests
    {
        /// <summary>
        /// xUnit builds a fresh OfflineTests object for each fact, so settings such as EnCryptedKey
        /// or CountryCode changed in one fact never reach another.
        /// </summary>
        readonly UM um = new UM();

        [Fact]
        public void GeneratePassword_HonoursLengthAndCounts()
        {
            // With default options the test only expects a length from 8 to 12, at least one
            // character from each of the four sets, and no character outside allChars.
            var def = new PasswordOptions();
            var pw = um.GeneratePassword(def);
            Assert.InRange(pw.Length, 8, 12);
            foreach (var set in new[] { def.Uppercase, def.Lowercase, def.Digit, def.NonAlphanumeric })
                Assert.Contains(pw, set.Contains);
            Assert.All(pw, c => Assert.Contains(c, def.allChars));

            // The required counts add up to the fixed length (3 + 2 + 4 + 1 = 10), so every
            // character belongs to a required group and each set's count can be checked exactly.
            var opts = new PasswordOptions { MinimumLength = 10, MaximumLength = 10, RequireUppercaseCount = 3, RequireLowercaseCount = 2, RequireDigitCount = 4, RequireNonAlphanumericCount = 1 };
            pw = um.GeneratePassword(opts);
            Assert.Equal(10, pw.Length);
            Assert.Equal(new[] { 3, 2, 4, 1 }, new[] { opts.Uppercase, opts.Lowercase, opts.Digit, opts.NonAlphanumeric }.Select(s => pw.Count(s.Contains)));

            // The test expects a fixed length of 3 to be rejected with ArgumentException rather
            // than return a shorter or partial password.
            Assert.Throws<ArgumentException>(() => um.GeneratePassword(new PasswordOptions { MinimumLength = 3, MaximumLength = 3 }));
        }

        [Fact]
        public void GenerateCustomPassword_UsesOnlyGivenCharacters()
        {
            var pw = um.GenerateCustomPassword(12, "ab");
            Assert.Equal(12, pw.Length);
            Assert.All(pw, c => Assert.Contains(c, "ab"));
            // A length of 0 gives an empty string instead of an error.
            Assert.Equal("", um.GenerateCustomPassword(0, "ab"));
            // A character string that holds only whitespace counts as blank, so the method throws
            // a plain Exception with this exact message.
            Assert.Equal("String containing the characters to use is blank", Assert.Throws<Exception>(() => um.GenerateCustomPassword(5, " ")).Message);
        }

        [Fact]
        public void StoredPassword_DecodesWithKey()
        {
            um.EnCryptedKey = "Key4";
            var stored = um.EnCryptPasswordToDBString(um.CryptVBS("Pa55w0rd!", um.EnCryptedKey));
            // The stored form must be decimal numbers separated by single spaces, with no leading
            // or trailing space.
            Assert.Matches(@"^\d+( \d+)*$", stored);
            Assert.Equal("Pa55w0rd!", um.DeCryptPasswordFromDBString(stored));
            // A value of just a space decodes to an empty string and does not throw.
            Assert.Equal("", um.DeCryptPasswordFromDBString(" "));
        }

        [Fact]
        public void EncryptedValue_ReadsBackOnlyWithSameSettings()
        {
            // Both the Encryption passphrase and the salt have to be set before SetEncryptedValue,
            // and decryption only works with the same pair.
            um.Encryption = "secret";
            um.LoginSaltBytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            var enc = um.SetEncryptedValue("Hello æøå");
            Assert.NotEqual("Hello æøå", enc);
            Assert.Equal("Hello æøå", um.GetDecryptedValue(enc));
            var other = new UM { Encryption = "other", LoginSaltBytes = um.LoginSaltBytes };
            // The second instance shares the salt but has another passphrase, and decryption must
            // throw CryptographicException rather than return wrong text.
            Assert.Throws<CryptographicException>(() => other.GetDecryptedValue(enc));
        }

        [Fact]
        public void Xml_ConvertsStringsAndObjects()
        {
            var s = "a<b> & \"c\" 'd' &lt;";
            var xml = um.ConvertString2XML(s);
            // Each special character becomes its entity, and the '&' of the literal "&lt;" is
            // escaped as well, giving "&amp;lt;", so the round trip on the next line gives back
            // "&lt;" and not "<".
            Assert.Equal("a&lt;b&gt; &amp; &quot;c&quot; &apos;d&apos; &amp;lt;", xml);
            Assert.Equal(s, um.ConvertXML2String(xml));

            var err = new AppCodeError(5, "Bad <input>");
            // The same checks run on the default output and on the overload whose third argument
            // is true, and the root element must be named "Error" in both.
            foreach (var text in new[] { um.ConvertObjectToXmlString(err), um.ConvertObjectToXmlString(err, null, true) })
            {
                var root = XElement.Parse(text);
                Assert.Equal("Error", root.Name.LocalName);
                Assert.Equal("5", root.Element("ErrorNumber").Value);
                // ConvertToClass takes a prototype instance, so an AppCodeError(0) is passed to
                // fix the target type of the result.
                var back = (AppCodeError)um.ConvertToClass(text, new AppCodeError(0));
                Assert.Equal(5, back.ErrorNumber);
                Assert.Equal("Bad <input>", back.ErrorText);
            }
            // With the third argument true the output holds no namespace declaration.
            Assert.DoesNotContain("xmlns", um.ConvertObjectToXmlString(err, null, true));
        }

        [Fact]
        public void Checks_NumbersMailAndLengths()
        {
            Assert.True(um.IsNumber("-12.5"));
            // A false second argument makes a decimal value such as "12.5" fail the check.
            Assert.False(um.IsNumber("12.5", false));
            Assert.False(um.IsNumber("12a"));
            // IsNumeric also accepts exponent form and hexadecimal written with either a "0x" or
            // an "&H" prefix.
            Assert.True(um.IsNumeric("1e3") && um.IsNumeric("0x1F") && um.IsNumeric("&HFF"));
            Assert.False(um.IsNumeric("0xZZ") || um.IsNumeric("abc") || um.IsNumeric(" "));
            Assert.True(um.OnlyDigits("0123"));
            // OnlyDigits rejects an embedded space and also the empty string.
            Assert.False(um.OnlyDigits("12 3") || um.OnlyDigits(""));
            Assert.True(UM.CheckIfMailAdressIsValid("jens@skole.dk"));
            Assert.False(UM.CheckIfMailAdressIsValid("jens skole.dk") || UM.CheckIfMailAdressIsValid(""));
            // LowestLength returns the smaller of the number and the string's length: min(5, 3) =
            // 3, and then min(2, 3) = 2.
            Assert.Equal(3, um.LowestLength(5, "abc"));
            Assert.Equal(2, um.LowestLength(2, "abc"));
        }

        [Fact]
        public void SMSStripLocalCountryCode_RemovesOwnCountryOnly()
        {
            um.CountryCode = "45";
            um.LocalNumberLength = 8;
            // Spaces are removed and the leading "+45" is dropped, leaving the 8 local digits.
            Assert.Equal("12345678", um.SMSStripLocalCountryCode("+45 1234 5678", false));
            Assert.Equal("12345678", um.SMSStripLocalCountryCode("004512345678", true));
            Assert.Equal("12345678", um.SMSStripLocalCountryCode("12345678", true));
            // A foreign number keeps its country code; a true second argument writes the "+" as
            // "00" and false drops it, as the next line shows.
            Assert.Equal("0046701234567", um.SMSStripLocalCountryCode("+46701234567", true));
            Assert.Equal("46701234567", um.SMSStripLocalCountryCode("+46701234567", false));
        }

        [Fact]
        public void GetElapsedTime_TruncatesEachPart()
        {
            var start = new DateTime(2024, 1, 1, 8, 0, 0);
            Assert.Equal("00:40:00", um.GetElapsedTime(start, start.AddMinutes(40)));
            // 7199.6 seconds is 1 h 59 min 59.6 s, and each part is truncated, so the result is
            // "01:59:59" and not "02:00:00".
            Assert.Equal("01:59:59", um.GetElapsedTime(start, start.AddSeconds(7199.6)));
        }

        [Fact]
        public void Chunkify_SplitsIntoChunks()
        {
            var table = new DataTable();
            table.Columns.Add("N", typeof(int));
            for (int i = 0; i < 10; i++)
                table.Rows.Add(i);
            // Ten rows in chunks of 4 give sizes 4, 4 and 2, and the chunk at index 2, position 1
            // is row 8 + 1 = 9.
            var rows = UM.ChunkifyDataTable(table, 4);
            Assert.Equal(new[] { 4, 4, 2 }, rows.Select(c => c.Count));
            Assert.Equal(9, rows[2][1]["N"]);
            var list = Enumerable.Range(0, 10).ToList();
            Assert.Equal(new[] { 8, 9 }, UM.ChunkifyList(list, 4)[2]);
            Assert.Equal(new[] { 4, 5, 6, 7 }, UM.ChunkifyIEnumerable(list.Where(x => true), 4)[1]);
            // An empty input gives no chunks at all, not one empty chunk.
            Assert.Empty(UM.ChunkifyList(new List<int>(), 4));
        }

        [Fact]
        public void BuildSkypeConnectionString_QuotesValues()
        {
            var code = um.BuildSkypeConnectionString("o'brien", "p'w", "SKOLE", "chat.skole.dk");
            // Single quotes in the values are doubled so that they stay inside the single-quoted
            // strings of the script.
            Assert.Contains("-String 'p''w' -AsPlainText", code);
            Assert.Contains("-argumentlist 'SKOLE\\o''brien', $Password", code);
            Assert.Contains("-ConnectionUri 'Http://chat.skole.dk/ocspowershell' -AllowRedirection -Credential $ConnectionCred", code);
            code = um.BuildSkypeConnectionString("", "", "", "https://chat.skole.dk/");
            // A server that already has a scheme and a trailing slash is used as it is, with no
            // doubled slash, and with an empty user name the line ends without a credential.
            Assert.Contains("-ConnectionUri 'https://chat.skole.dk/ocspowershell' -AllowRedirection\n", code.Replace("\r", ""));
            Assert.DoesNotContain("$ConnectionCred", code);
        }

        [Fact]
        public void GlobalUMSVariables_LinksAndLanguages()
        {
            Assert.Equal("Se <a href=\"https://www.skole.dk\" target=\"_blank\">www.skole.dk</a> og <a href=\"http://a.dk/x\" target=\"_blank\">http://a.dk/x</a> nu",
                GlobalUMSVariables.ConvertLinksToHref("Se www.skole.dk og http://a.dk/x nu"));
            var linked = "<a href=\"http://a.dk\">http://a.dk</a>";
            // Text that already holds an anchor is returned unchanged, so its URL is not wrapped a
            // second time.
            Assert.Equal(linked, GlobalUMSVariables.ConvertLinksToHref(linked));
            Assert.Equal(LanguageCodes.nb_NO, GlobalUMSVariables.Convert_LanguageTypes_To_LanguageCodes(LanguageTypes.no));
            Assert.Equal(LanguageCodes.en_US, GlobalUMSVariables.Convert_LanguageTypes_To_LanguageCodes(LanguageTypes.en));
            Assert.Equal(LanguageCodes.kl_GL, GlobalUMSVariables.Convert_LanguageTypes_To_LanguageCodes(LanguageTypes.kl_GL));
        }

        [Fact]
        public void UMSException_SurvivesSerialization()
        {
            var f = new BinaryFormatter();
            var ms = new MemoryStream();
            // The custom ExceptionCode goes through a BinaryFormatter round trip together with the
            // message and the inner exception.
            f.Serialize(ms, new UMSException("No access", new Exception("inner"), UMSExceptionCode.AccessDenied));
            ms.Position = 0;
            var back = (UMSException)f.Deserialize(ms);
            Assert.Equal(UMSExceptionCode.AccessDenied, back.ExceptionCode);
            Assert.Equal("No access", back.Message);
            Assert.Equal("inner", back.InnerException.Message);
        }
    }
}

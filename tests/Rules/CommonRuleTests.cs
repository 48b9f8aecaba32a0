/*
 * Calls the Common library's ConvertUtility and ADException, and the licence project's
 * RSAEncryption, as callers would. The number tests switch the thread's culture and restore it in
 * finally, because ConvertUtility reads and writes in the current culture. The ADException tests
 * trace how a message is typed by the code after "HRESULT:" and cut before its parenthesis. The
 * licence test loads the public key from the licence page's source and shows that bytes that are
 * no licence decrypt to nothing.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Jaldevex.ImageUploadColumnCommon;
using Jaldevex.ImageUploadColumnCommon.AD;
using Jaldevex.ImageUploadColumnPL;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Rules
{
    /// <summary>The Common library's public classes and the licence key check, called as a caller would.</summary>
    public class CommonRuleTests
    {
        [Fact]
        public void ConvertUtilityReadsAndWritesClientNumbersInTheCurrentFormat()
        {
            var saved = Thread.CurrentThread.CurrentCulture;
            // en-US fixes "." as the decimal separator and "," as the grouping separator, whatever
            // the machine's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // A trailing % divides by 100, so "12.5%" is 0.125. ConvertPercentToClientText
                // goes back to "12.5" without the sign.
                Assert.Equal(0.125, ConvertUtility.ConvertClientTextToDouble("12.5%"));
                Assert.Equal(1234.5, ConvertUtility.ConvertClientTextToDouble("1,234.5"));
                Assert.Equal("12.5", ConvertUtility.ConvertPercentToClientText(0.125));
                double value;
                // Text that cannot be parsed returns false instead of throwing.
                Assert.False(ConvertUtility.TryConvertClientTextToDouble("abc", out value));
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // Under de-DE the comma is the decimal separator, so "12,5" is 12.5.
                Assert.Equal(12.5, ConvertUtility.ConvertClientTextToDouble("12,5"));
            }
            finally
            {
                // Restored so that later tests on this thread see the original culture.
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void ConvertUtilityIntegersDatesAndGuids()
        {
            // Grouping is accepted, so "1,000" is 1000. "1.5" is not an integer, so the default 7
            // comes back.
            Assert.Equal(1000, ConvertUtility.ConvertStringToInteger("1,000", 7));
            Assert.Equal(7, ConvertUtility.ConvertStringToInteger("1.5", 7));
            // The part after the "datetime;#" prefix is parsed. Text with no date gives back the
            // default that was passed in.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), ConvertUtility.ConvertToDateTime("datetime;#2024-05-06T07:08:09Z", DateTime.MinValue));
            Assert.Equal(DateTime.MaxValue, ConvertUtility.ConvertToDateTime("no date", DateTime.MaxValue));
            // Braced, plain 32-digit and hexadecimal forms pass. Too few groups or a non-hex digit
            // fail.
            Assert.True(ConvertUtility.IsGuid("{1500de69-20d7-4efe-8744-e4f416a891be}"));
            Assert.True(ConvertUtility.IsGuid("1500de6920d74efe8744e4f416a891be"));
            Assert.True(ConvertUtility.IsGuid("{0x1500de69,0x20d7,0x4efe,{0x87,0x44,0xe4,0xf4,0x16,0xa8,0x91,0xbe}}"));
            Assert.False(ConvertUtility.IsGuid("1500de69-20d7-4efe-8744"));
            Assert.False(ConvertUtility.IsGuid("1500de69-20d7-4efe-8744-e4f416a891bz"));
        }

        [Theory]
        [InlineData("The password does not meet the policy. (Exception from HRESULT: 0x800708C5)", EPasswordExceptionType.DoesNotMeetPolicy, "The password does not meet the policy. ")]
        [InlineData("The password is wrong. (Exception from HRESULT: 0x80070056)", EPasswordExceptionType.IncorrectPassword, "The password is wrong. ")]
        [InlineData("Refused (HRESULT: 0x800708C5 and more)", EPasswordExceptionType.DoesNotMeetPolicy, "Refused ")]
        [InlineData("Server not found", EPasswordExceptionType.Unspecified, "Server not found")]
        public void ADExceptionClassifiesByTheCodeAfterHresult(string message, EPasswordExceptionType type, string text)
        {
            // The code after "HRESULT: " picks the type, and the message keeps only what comes
            // before the parenthesis. For example, "Refused (HRESULT: 0x800708C5 and more)" gives
            // DoesNotMeetPolicy and "Refused ". Without HRESULT the type is Unspecified and the
            // message stays whole.
            var ex = new ADException(new Exception(message));
            Assert.Equal(type, ex.PasswordExceptionType);
            Assert.Equal(text, ex.Message);
        }

        [Fact]
        public void ADExceptionUnwrapsReflectionAndCopiesAnotherADException()
        {
            // A TargetInvocationException gives its inner message, kept whole, and the type stays
            // Unspecified.
            var reflected = new ADException(new TargetInvocationException(new Exception("inner text (HRESULT: 0x80070056)")));
            Assert.Equal(EPasswordExceptionType.Unspecified, reflected.PasswordExceptionType);
            Assert.Equal("inner text (HRESULT: 0x80070056)", reflected.Message);

            // Wrapping an ADException keeps its type and its already shortened message.
            var copy = new ADException(new ADException(new Exception("Wrong. (Exception from HRESULT: 0x80070056)")));
            Assert.Equal(EPasswordExceptionType.IncorrectPassword, copy.PasswordExceptionType);
            Assert.Equal("Wrong. ", copy.Message);
        }

        [Fact]
        public void BytesThatAreNoLicenceDoNotDecrypt()
        {
            var rsa = new RSAEncryption();
            rsa.LoadPublicFromXml(ProductKey());
            var random = new byte[128];
            // The fixed seed 5 gives the same 128 bytes on every run.
            new Random(5).NextBytes(random);
            random[0] = 0;
            Assert.Empty(rsa.PublicDecryption(random));
            // Input of only three bytes also gives an empty result, not an exception.
            Assert.Empty(rsa.PublicDecryption(new byte[] { 1, 2, 3 }));
        }

        /// <summary>The product's public key, as the licence page holds it.</summary>
        static string ProductKey()
        {
            // Reads the key from the licence page's source under the repository root, so the test
            // uses the key the page holds.
            var source = System.IO.File.ReadAllText(System.IO.Path.Combine(Web.SiteFixture.RepoRoot(), "Jaldevex.ImageUploadColumnPL", "src", "ProductLicense.aspx.cs"));
            var start = source.IndexOf("<RSAKeyValue>");
            // The length runs from the opening tag to the end of the closing tag, so both tags are
            // included.
            return source.Substring(start, source.IndexOf("</RSAKeyValue>") + "</RSAKeyValue>".Length - start);
        }
    }
}

/*
 * Feeds ConvertUtility.IsGuid texts in parenthesised, padded upper-case and hexadecimal forms,
 * which it accepts, and texts with mismatched brackets or only seven bytes, which it refuses.
 */
using Jaldevex.ImageUploadColumnCommon;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Common
{
    /// <summary>The IsGuid forms that the rule tests leave out.</summary>
    public class ConvertUtilityTests
    {
        /// <summary>
        /// Null is among the cases, so IsGuid must return false for it rather than throw.
        /// </summary>
        [Theory]
        [InlineData("(1500de69-20d7-4efe-8744-e4f416a891be)", true)]
        [InlineData(" 1500DE69-20D7-4EFE-8744-E4F416A891BE ", true)]
        [InlineData("{0x1500de69, 0x20d7, 0x4efe, {0x87, 0x44, 0xe4, 0xf4, 0x16, 0xa8, 0x91, 0xbe}}", true)]
        [InlineData("{1500de69-20d7-4efe-8744-e4f416a891be)", false)]
        [InlineData("{0x1500de69,0x20d7,0x4efe,{0x87,0x44,0xe4,0xf4,0x16,0xa8,0x91}}", false)]
        [InlineData(null, false)]
        public void IsGuidAcceptsEachWrittenFormAndRefusesMismatches(string text, bool guid)
        {
            Assert.Equal(guid, ConvertUtility.IsGuid(text));
        }
    }
}

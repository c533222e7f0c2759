/*
 * Tests the static FormatConfigurationHandler directly: buffer translation, prefix names and
 * colours, display formatting, and extraction from FMT08 messages. Its format definitions are
 * copied from testdefinitions.json. Calling Reset in the static constructor touches TestFolder
 * first, so its static constructor moves into the prepared folder before the handler reads any
 * file.
 */
using System.Drawing;
using Xunit;

namespace VNAExtractor.Tests
{
    public class FormatConfigurationHandlerTests
    {
        static FormatConfigurationHandlerTests() => TestFolder.Reset();

        [Fact]
        public void OnlyABufferPositionWithAnAisleReferenceIsTranslated()
        {
            // Only a B position with a rack reference is translated. With R;12;034;05, "B;puf"
            // becomes B;12;000;00: aisle 12 followed by zeroed parts, with the case of the buffer
            // text making no difference. A null reference, a bare "R" or another buffer reference
            // leaves B;PUF as it is.
            Assert.Equal("R;14;001;02", FormatConfigurationHandler.ApplyBufferTransformation("R;14;001;02", "R;12;034;05"));
            Assert.Equal("B;12;000;00", FormatConfigurationHandler.ApplyBufferTransformation("B;puf", "R;12;034;05"));
            Assert.Equal("B;PUF", FormatConfigurationHandler.ApplyBufferTransformation("B;PUF", null));
            Assert.Equal("B;PUF", FormatConfigurationHandler.ApplyBufferTransformation("B;PUF", "R"));
            Assert.Equal("B;PUF", FormatConfigurationHandler.ApplyBufferTransformation("B;PUF", "B;PUF"));
        }

        [Fact]
        public void APositionShowsItsPrefixNameInItsColourAboveTheOtherParts()
        {
            Assert.Equal(("Rack", Color.Blue), FormatConfigurationHandler.GetPrefixDisplayInfo("R;12;034;05"));
            // An unknown prefix shows itself as its name, in black.
            Assert.Equal(("X", Color.Black), FormatConfigurationHandler.GetPrefixDisplayInfo("X;12;034;05"));
            Assert.Equal("12-034-05", FormatConfigurationHandler.FormatPositionForDisplay("R;12;034;05"));
            // A value without semicolons comes back unchanged.
            Assert.Equal("1203405", FormatConfigurationHandler.FormatPositionForDisplay("1203405"));
        }

        /// <summary>
        /// Wraps the content in an FMT08 DataOut with the given dds type, which defaults to A1.
        /// </summary>
        private static ExtractionResult Extract(string content, string ddsType = "A1") =>
            FormatConfigurationHandler.ExtractBasedOnFormat($"<DataOut dds=\"{ddsType}\"><FMT08>{content}</FMT08></DataOut>", "FMT08", ddsType);

        [Fact]
        public void ADdsVariantReplacesTheWholeDefinition()
        {
            // Under V2 only FACH appears, with prefix V, so the variant's fields and prefix
            // replace the A1 definition instead of merging with it.
            var result = Extract("<GANG>1-2</GANG><FACH>3-4</FACH>", "V2");
            Assert.Equal("V;3-4", result.Result);
            Assert.Equal("FACH=3-4", result.SourceValues);
        }

        [Fact]
        public void AConditionalPrefixOverridesThePrefixOrListsKopftextFirst()
        {
            // A KOPFTEXT containing "einlagern" switches the prefix to E. The values 1-2 and 3-4
            // are joined as 1234.
            Assert.Equal("E;1234", Extract("<KOPFTEXT>bitte einlagern</KOPFTEXT><GANG>1-2</GANG><FACH>3-4</FACH>").Result);

            var unmatched = Extract("<KOPFTEXT>Auslagern</KOPFTEXT><GANG>1-2</GANG><FACH>3-4</FACH>");
            // Without a match the prefix stays K, and the source values list KOPFTEXT ahead of
            // GANG and FACH.
            Assert.Equal("K;1234", unmatched.Result);
            Assert.Equal("KOPFTEXT=Auslagern, GANG=1-2, FACH=3-4", unmatched.SourceValues);
        }

        [Fact]
        public void MissingOrEmptyFieldsAreSkippedAndAnEmptyValueGetsNoPrefix()
        {
            // The empty GANG is skipped and FACH is trimmed to 3-4, giving K;34.
            var result = Extract("<GANG></GANG><FACH> 3-4 </FACH>");
            Assert.Equal("K;34", result.Result);
            Assert.Equal("FACH=3-4", result.SourceValues);
            // When every field is empty the result is an empty string, not a bare "K;".
            Assert.Equal(string.Empty, Extract("<GANG></GANG>").Result);
        }
    }
}

/*
 * Builds a small DXF drawing as group code and value pairs, writes it to a file with CRLF lines,
 * and drives the extractor over it. Extraction is checked for which texts it keeps, their order,
 * their type and the block path they were reached through. Write-back is checked by re-extracting
 * the output and by comparing it as text with a drawing rebuilt from the same pairs, so any change
 * beyond the translated values shows up. Further tests cover an unchanged write-back and a
 * malformed file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvbeVio.Services;
using Xunit;

namespace EvbeVio.Tests
{
    /// <summary>Job 4's text steps: extract the texts of a drawing and write translations back.</summary>
    public class DxfTextTests
    {
        /// <summary>
        /// 255 characters: the first 250 go in a code 3 chunk and the last five in code 1, so the
        /// extractor has to join both pairs to read one text.
        /// </summary>
        private static readonly string LongText = new string('a', 250) + " tail";

        /// <summary>A drawing as group code / value pairs; values of the given handles are replaced.</summary>
        internal static List<(string Code, string Value)> Drawing(string hello = "Hello world", string drawn = "Drawn by")
        {
            // TITLE holds a TEXT and an INSERT of LOGO, and entity INSERT 45 places TITLE with an
            // ATTRIB, so LOGO's MTEXT is reached two levels deep. The numeric "123.5", the "--",
            // the Chinese-only text and the LINE carry no extracted entry, and MTEXT 48,
            // referenced by LEADER 49 through code 340, is extracted twice.
            var pairs = new List<(string, string)>
            {
                ("0", "SECTION"), ("2", "HEADER"), ("9", "$ACADVER"), ("1", "AC1032"), ("0", "ENDSEC"),
                ("0", "SECTION"), ("2", "BLOCKS"),
                ("0", "BLOCK"), ("5", "20"), ("2", "*Model_Space"), ("0", "ENDBLK"), ("5", "21"),
                ("0", "BLOCK"), ("5", "22"), ("2", "TITLE"),
                ("0", "TEXT"), ("5", "23"), ("8", "0"), ("1", "Block title"),
                ("0", "INSERT"), ("5", "24"), ("2", "LOGO"),
                ("0", "ENDBLK"), ("5", "25"),
                ("0", "BLOCK"), ("5", "26"), ("2", "LOGO"),
                ("0", "MTEXT"), ("5", "27"), ("1", "Logo text"),
                ("0", "ENDBLK"), ("5", "28"),
                ("0", "ENDSEC"),
                ("0", "SECTION"), ("2", "ENTITIES"),
                ("0", "TEXT"), ("5", "40"), ("8", "0"), ("10", "0.0"), ("1", hello),
                ("0", "MTEXT"), ("5", "41"), ("3", LongText.Substring(0, 250)), ("1", LongText.Substring(250)), ("7", "Standard"),
                ("0", "TEXT"), ("5", "42"), ("1", "123.5"),
                ("0", "TEXT"), ("5", "43"), ("1", "--"),
                ("0", "TEXT"), ("5", "44"), ("1", "中文说明"),
                ("0", "INSERT"), ("5", "45"), ("66", "1"), ("2", "TITLE"),
                ("0", "ATTRIB"), ("5", "46"), ("2", "AUTHOR"), ("1", drawn),
                ("0", "SEQEND"), ("5", "47"),
                ("0", "MTEXT"), ("5", "48"), ("1", "Leader note"),
                ("0", "LEADER"), ("5", "49"), ("340", "48"),
                ("0", "LINE"), ("5", "4A"), ("10", "1.0"), ("11", "2.0"),
                ("0", "ENDSEC"),
                ("0", "EOF"),
            };
            return pairs;
        }

        internal static string Write(List<(string Code, string Value)> pairs)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString("N") + ".dxf");
            // Codes are right-aligned to three characters and every line ends in CRLF, matching
            // the layout the comparison at the end of the round trip expects.
            File.WriteAllText(path, string.Concat(pairs.Select(p => $"{p.Code.PadLeft(3)}\r\n{p.Value}\r\n")));
            return path;
        }

        [Fact]
        public void ExtractsTextsAndWritesTranslationsBack()
        {
            var extractor = new DxfTextExtractor(new CallbackLogger(_ => { }));
            var input = Write(Drawing());

            var entries = extractor.ExtractTexts(input);

            // The fixed order is entity texts 40, 41 and 46, then block texts 23 and 27, then 48
            // as MText and again as LeaderText.
            Assert.Equal(new[] { "40", "41", "46", "23", "27", "48", "48" }, entries.Select(e => e.EntityHandle));
            Assert.Equal(new[] { "Hello world", LongText, "Drawn by", "Block title", "Logo text", "Leader note", "Leader note" }, entries.Select(e => e.OriginalText));
            Assert.Equal(new[] { "Text", "MText", "Attribute", "Text", "MText", "MText", "LeaderText" }, entries.Select(e => e.TextType));
            // entries[2] is the attribute on INSERT 45 of TITLE; entries[4] is LOGO's MTEXT
            // reached through TITLE's own insert.
            Assert.Equal("Model>TITLE", entries[2].Source);
            Assert.Equal("Model>TITLE>Block:LOGO", entries[4].Source);

            var longTranslation = new string('T', 260);
            // 260 characters for handle 41 exceed one chunk, so write-back must split them into
            // 250 under code 3 and 10 under code 1.
            foreach (var e in entries) e.TranslatedText = e.EntityHandle == "41" ? longTranslation : "EN " + e.OriginalText;
            var output = input + ".out.dxf";
            extractor.WriteBackTranslations(input, entries, output);

            var again = extractor.ExtractTexts(output);
            // Re-extracting the output reads each translation back as an original, in the same
            // order, the leader's duplicate included.
            Assert.Equal(entries.Select(e => e.TranslatedText), again.Select(e => e.OriginalText));
            // Only the changed values differ; the long MTEXT is split again into a 250-character chunk and the rest.
            var expected = Drawing("EN Hello world", "EN Drawn by").Select(p => (p.Code, p.Value switch
            {
                "Block title" or "Logo text" or "Leader note" => "EN " + p.Value,
                _ when p.Value == LongText.Substring(0, 250) => new string('T', 250),
                _ when p.Value == LongText.Substring(250) => new string('T', 10),
                _ => p.Value
            })).ToList();
            // The expected file is written with the same formatting, so text equality proves that
            // no other pair, padding or line ending changed.
            Assert.Equal(File.ReadAllText(Write(expected)), File.ReadAllText(output));
        }

        [Fact]
        public void NothingToWriteBackCopiesTheDrawing()
        {
            var extractor = new DxfTextExtractor(new CallbackLogger(_ => { }));
            var input = Write(Drawing());
            var entries = extractor.ExtractTexts(input);
            // Every translation equals its original, leaving nothing to replace.
            foreach (var e in entries) e.TranslatedText = e.OriginalText;

            extractor.WriteBackTranslations(input, entries, input + ".out.dxf");

            // Bytes are compared, so the copy must keep the padding and CRLF line endings exactly.
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(input + ".out.dxf"));
        }

        [Fact]
        public void MalformedDrawingIsReported()
        {
            var logged = new List<string>();
            var extractor = new DxfTextExtractor(new CallbackLogger(logged.Add));
            var input = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString("N") + ".dxf");
            // The third line, "not a code", sits where a numeric group code is expected.
            File.WriteAllText(input, "  0\nSECTION\nnot a code\nENTITIES\n");

            var ex = Assert.Throws<InvalidOperationException>(() => extractor.ExtractTexts(input));

            // The same prefix appears in the exception message and in a logged line, so the
            // failure reaches both the caller and the log.
            Assert.StartsWith("DXF文件解析失败", ex.Message);
            Assert.Contains(logged, l => l.Contains("DXF文件解析失败"));
            // A missing file throws FileNotFoundException rather than the parse failure type.
            Assert.Throws<FileNotFoundException>(() => extractor.ExtractTexts(input + ".missing"));
        }
    }
}

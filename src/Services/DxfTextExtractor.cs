/*
 * Pulls translatable text out of a DXF drawing and later writes translations back into a new copy
 * of it, using netDxf. ExtractTexts loads the drawing and walks the model layout, then every other
 * layout. It expands block inserts into their definitions and produces one entry per kept text,
 * each carrying the handle of the entity it came from. WriteBackTranslations reloads the original
 * file and maps handles to translations. It walks the same structures plus every block definition,
 * assigns the new values and saves to another path. The stored entity handle is the only link
 * between the two passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using netDxf;
using netDxf.Entities;
using netDxf.Blocks;
using netDxf.Objects;
using EvbeVio.Models;
namespace EvbeVio.Services
{
    public class DxfTextExtractor
    {
        private readonly ILogger _logger;
        public DxfTextExtractor(ILogger logger) => _logger = logger;
        public List<DxfTextEntry> ExtractTexts(string dxfFilePath)
        {
            if (!File.Exists(dxfFilePath)) throw new FileNotFoundException($"DXF文件不存在: {dxfFilePath}");
            var entries = new List<DxfTextEntry>();
            // Shared across all layouts and recursion levels, so an entity reached twice yields
            // one entry. Because the model layout is walked first, its source label wins for any
            // shared entity.
            var processedHandles = new HashSet<string>();
            Dictionary<string, Block>? blockCache = null;
            // Counts every insert whose block was resolved, nested ones included, so the logged
            // figure can exceed the number of inserts visible at top level.
            int explodedBlockCount = 0;
            try
            {
                var doc = DxfDocument.Load(dxfFilePath);
                if (doc == null) throw new InvalidOperationException("DXF文件加载失败");
                // Keyed by block name, with the first block winning when names repeat; GroupBy
                // avoids the duplicate-key exception ToDictionary would otherwise throw.
                blockCache = doc.Blocks.GroupBy(b => b.Name).ToDictionary(g => g.Key, g => g.First());
                _logger.Log("正在提取模型空间文本...");
                var modelLayout = doc.Layouts.FirstOrDefault(l => l.Name == "Model");
                // Model space goes first so its entities claim their handles before any paper
                // layout can.
                if (modelLayout != null) ExtractFromBlock(modelLayout.AssociatedBlock, "Model", entries, processedHandles, blockCache, ref explodedBlockCount);
                foreach (var layout in doc.Layouts) { if (layout.Name != "Model") { _logger.Log($"正在提取布局 '{layout.Name}' 文本..."); ExtractFromBlock(layout.AssociatedBlock, $"Layout:{layout.Name}", entries, processedHandles, blockCache, ref explodedBlockCount); } }
                _logger.Log($"文本提取完成: 共提取 {entries.Count} 条文本，炸开 {explodedBlockCount} 个块");
            }
            catch (Exception ex) when (ex is not FileNotFoundException && ex is not InvalidOperationException) { _logger.Log($"DXF文件解析失败: {ex.Message}"); throw new InvalidOperationException($"DXF文件解析失败: {ex.Message}", ex); }
            return entries;
        }
        private void ExtractFromBlock(Block block, string source, List<DxfTextEntry> entries, HashSet<string> processedHandles, Dictionary<string, Block>? blockCache, ref int explodedBlockCount)
        {
            foreach (var entity in block.Entities)
                ProcessEntityRecursive(entity, source, entries, processedHandles, blockCache, ref explodedBlockCount);
        }
        private void ProcessEntityRecursive(EntityObject entity, string source, List<DxfTextEntry> entries, HashSet<string> processedHandles, Dictionary<string, Block>? blockCache, ref int explodedBlockCount)
        {
            // HashSet.Add returns false for a handle already seen, which stops an entity from
            // being collected twice.
            if (!processedHandles.Add(entity.Handle)) return;
            switch (entity)
            {
                case Text text: AddTextEntry(text.Value, "Text", text.Handle, source, entries); break;
                case MText mtext: AddTextEntry(mtext.Value, "MText", mtext.Handle, source, entries); break;
                case Insert insert: ExplodeInsert(insert, source, entries, processedHandles, blockCache, ref explodedBlockCount); break;
                // Only the leader's annotation is taken, filed under the annotation's own handle
                // so write-back can find it again.
                case Leader leader: if (leader.Annotation is MText leaderMtext) AddTextEntry(leaderMtext.Value, "LeaderText", leaderMtext.Handle, source, entries); else if (leader.Annotation is Text leaderText) AddTextEntry(leaderText.Value, "LeaderText", leaderText.Handle, source, entries); break;
            }
        }
        private void ExplodeInsert(Insert insert, string source, List<DxfTextEntry> entries, HashSet<string> processedHandles, Dictionary<string, Block>? blockCache, ref int explodedBlockCount)
        {
            if (blockCache == null) return;
            string? blockName = insert.Block != null ? insert.Block.Name : null;
            if (string.IsNullOrEmpty(blockName)) return;
            if (!blockCache.TryGetValue(blockName, out var sourceBlock)) return;
            explodedBlockCount++;
            // Attribute values belong to this insert rather than to the block definition. They are
            // therefore deduplicated by handle and labelled '{source}>{blockName}'.
            foreach (var attrib in insert.Attributes)
            {
                if (processedHandles.Add(attrib.Handle))
                    AddTextEntry(attrib.Value, "Attribute", attrib.Handle, $"{source}>{blockName}", entries);
            }
            // Definition entities are not checked against processedHandles, so a block inserted
            // three times yields three entries with the same handle. Write-back then applies one
            // translation to the shared definition.
            foreach (var entity in sourceBlock.Entities)
            {
                ProcessBlockEntity(entity, blockName, source, entries, processedHandles, blockCache, ref explodedBlockCount);
            }
        }
        /// <summary>
        /// Example labels: a Text in block TB inserted in model space gets 'Model&gt;Block:TB', and
        /// texts of a block A nested in TB get 'Model&gt;TB&gt;Block:A'. Leaders inside blocks are
        /// not collected here.
        /// </summary>
        private void ProcessBlockEntity(EntityObject entity, string blockName, string source, List<DxfTextEntry> entries, HashSet<string> processedHandles, Dictionary<string, Block>? blockCache, ref int explodedBlockCount)
        {
            switch (entity)
            {
                case Text text: AddTextEntry(text.Value, "Text", text.Handle, $"{source}>Block:{blockName}", entries); break;
                case MText mtext: AddTextEntry(mtext.Value, "MText", mtext.Handle, $"{source}>Block:{blockName}", entries); break;
                case Insert nestedInsert: ExplodeInsert(nestedInsert, $"{source}>{blockName}", entries, processedHandles, blockCache, ref explodedBlockCount); break;
            }
        }
        private void AddTextEntry(string? text, string textType, string handle, string source, List<DxfTextEntry> entries)
        {
            // Filtering runs on the trimmed text, but OriginalText keeps surrounding whitespace,
            // and write-back compares translations against that untrimmed value.
            if (string.IsNullOrWhiteSpace(text)) return;
            var cleanText = text.Trim();
            if (IsNonTranslatable(cleanText)) return;
            // Id is the first 8 hex digits of a new GUID; the handle, not the Id, drives
            // write-back.
            entries.Add(new DxfTextEntry { Id = Guid.NewGuid().ToString("N").Substring(0, 8), OriginalText = text, TextType = textType, EntityHandle = handle, Source = source });
        }
        public void WriteBackTranslations(string dxfFilePath, List<DxfTextEntry> entries, string outputPath)
        {
            if (!File.Exists(dxfFilePath)) throw new FileNotFoundException($"DXF文件不存在: {dxfFilePath}");
            // Entries with no translation, or one equal to the original, are dropped. When several
            // entries share a handle, as with repeated block inserts, the first one's translation
            // is used.
            var translationMap = entries.Where(e => !string.IsNullOrEmpty(e.TranslatedText) && e.TranslatedText != e.OriginalText).GroupBy(e => e.EntityHandle).ToDictionary(g => g.Key, g => g.First().TranslatedText);
            // With nothing to change, the source file is copied as is, overwriting any existing
            // output, so the output path exists after every successful call.
            if (translationMap.Count == 0) { _logger.Log("没有需要回写的翻译文本"); File.Copy(dxfFilePath, outputPath, true); return; }
            try
            {
                var doc = DxfDocument.Load(dxfFilePath);
                if (doc == null) throw new InvalidOperationException("DXF文件加载失败");
                var blockCache = doc.Blocks.GroupBy(b => b.Name).ToDictionary(g => g.Key, g => g.First());
                var modelLayout = doc.Layouts.FirstOrDefault(l => l.Name == "Model");
                if (modelLayout != null) WriteBackToBlock(modelLayout.AssociatedBlock, translationMap, blockCache);
                foreach (var layout in doc.Layouts) { if (layout.Name != "Model") WriteBackToBlock(layout.AssociatedBlock, translationMap, blockCache); }
                // Every block definition is also walked directly; an entity already updated
                // through an insert just receives the same value again.
                foreach (var block in doc.Blocks) WriteBackToBlock(block, translationMap, blockCache);
                doc.Save(outputPath);
                _logger.Log($"翻译回写完成: {translationMap.Count} 条文本已更新");
            }
            catch (Exception ex) when (ex is not FileNotFoundException && ex is not InvalidOperationException) { _logger.Log($"DXF回写失败: {ex.Message}"); throw new InvalidOperationException($"DXF回写失败: {ex.Message}", ex); }
        }
        private void WriteBackToBlock(Block block, Dictionary<string, string> translationMap, Dictionary<string, Block>? blockCache)
        {
            foreach (var entity in block.Entities) WriteBackToEntityRecursive(entity, translationMap, blockCache);
        }
        private void WriteBackToEntityRecursive(EntityObject entity, Dictionary<string, string> translationMap, Dictionary<string, Block>? blockCache)
        {
            switch (entity)
            {
                case Text text: if (translationMap.TryGetValue(text.Handle, out var translatedText)) text.Value = translatedText; break;
                case MText mtext: if (translationMap.TryGetValue(mtext.Handle, out var translatedMText)) mtext.Value = translatedMText; break;
                // Attributes are per insert and updated in place. The insert's block definition is
                // then recursed into, so one translated definition text changes every insert of
                // that block.
                case Insert insert: foreach (var attrib in insert.Attributes) if (translationMap.TryGetValue(attrib.Handle, out var translatedAttrib)) attrib.Value = translatedAttrib; string? blockName = insert.Block != null ? insert.Block.Name : null; if (!string.IsNullOrEmpty(blockName) && blockCache != null) if (blockCache.TryGetValue(blockName, out var nestedBlock)) { foreach (var blockEntity in nestedBlock.Entities) WriteBackToEntityRecursive(blockEntity, translationMap, blockCache); } break;
                case Leader leader: if (leader.Annotation is MText leaderMText && translationMap.TryGetValue(leaderMText.Handle, out var translatedLeaderMText)) leaderMText.Value = translatedLeaderMText; else if (leader.Annotation is Text leaderText && translationMap.TryGetValue(leaderText.Handle, out var translatedLeaderText)) leaderText.Value = translatedLeaderText; break;
            }
        }
        /// <summary>
        /// Examples: '12.5' parses as a number under the current culture and is skipped; '±%'
        /// consists only of listed symbols; a lone '+' is a single non-letter; '说明' is ideographs
        /// without Latin letters; 'A' and '说明A' are kept.
        /// </summary>
        private static bool IsNonTranslatable(string text)
        {
            if (text.Length == 0) return true;
            if (double.TryParse(text, out _)) return true;
            if (text.All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c) || c == 'Ø' || c == '°' || c == '±' || c == '%')) return true;
            if (text.Length == 1 && !char.IsLetter(text[0])) return true;
            if (ContainsOnlyChinese(text)) return true;
            return false;
        }
        /// <summary>
        /// Ideographs means the range U+4E00–U+9FFF and other means ASCII letters only. Digits,
        /// punctuation or accented letters next to ideographs therefore still count as
        /// Chinese-only, so '第3层' is skipped.
        /// </summary>
        private static bool ContainsOnlyChinese(string text)
        {
            var hasChinese = text.Any(c => c >= '\u4e00' && c <= '\u9fff');
            var hasOtherChars = text.Any(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
            return hasChinese && !hasOtherChars;
        }
    }
}

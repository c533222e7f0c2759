/*
 * Turns a DataOut fragment into a position string using the format definitions in
 * formatdefinitions.json. The definitions are bound again on every call, so a reloaded file takes effect
 * at the next extraction. ExtractBasedOnFormat looks up the definition for the FMT type and swaps
 * in a dds-specific variant if one exists. It then reads each listed element with ExtractValue,
 * strips the configured substrings with ProcessValue, joins the pieces and adds a prefix, possibly
 * chosen through ConditionalPrefixes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace VNAExtractor
{

    public class FormatConfigurationHandler
    {
        /// <summary>
        /// An absent section throws here, which the Form1 callers show as a status error.
        /// </summary>
        public static Dictionary<string, FormatDefinition> GetFormatDefinitions()
        {
            return ConfigurationHandler.Configuration
                .GetSection("AppSettings:FormatDefinitions")
                .Get<Dictionary<string, FormatDefinition>>()
                ?? throw new InvalidOperationException("Format definitions not configured");
        }

        /// <summary>
        /// Returns the trimmed text of the first element with that name, matched ignoring case. An
        /// empty element, or one containing child elements, does not match and yields an empty
        /// string.
        /// </summary>
        private static string ExtractValue(string content, string tagName)
        {
            var match = Regex.Match(
                content,
                $"<{tagName}>([^<]+)</{tagName}>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        public static string ProcessValue(string value, List<string> charsToRemove)
        {
            // Removes each configured substring in turn, e.g. "A-01 2" with ["-", " "] becomes
            // "A012".
            return charsToRemove.Aggregate(value, (current, c) => current.Replace(c, ""));
        }
        
        public static ExtractionResult ExtractBasedOnFormat(string content, string formatType, string ddsType, string? lastSavedPosition = null)
        {
            var formatDefinitions = GetFormatDefinitions();
            var result = new ExtractionResult { FmtType = formatType, DdsType = ddsType, Result = string.Empty, SourceValues = string.Empty };
            if (!formatDefinitions.TryGetValue(formatType, out var format))
            {
                return result;
            }

            // Check for variant-specific configuration
            FormatDefinition? variantFormat = format;
            // A variant applies only when the dds type is non-empty and Variants holds a matching
            // key; otherwise the base definition is used.
            if (format.Variants != null && !string.IsNullOrEmpty(ddsType) && 
                format.Variants.TryGetValue(ddsType, out var selectedVariant))
            {
                variantFormat = selectedVariant;
            }


            if (variantFormat == null)
                return result;

            // Extract and process fields defined for this format variant
            var processedValues = new List<string>();
            var sourceValues = new List<string>();
            // Example: Fields [Aisle, Level] with <Aisle> 12-3 </Aisle>, <Level>4</Level> and
            // CharsToRemove ["-"] give 123 and 4, combined as 1234. SourceValues becomes
            // "Aisle=12-3, Level=4", trimmed but not stripped.
            foreach (var field in variantFormat.Fields)
            {
                var value = ExtractValue(content, field);
                if (!string.IsNullOrEmpty(value))
                {
                    processedValues.Add(ProcessValue(value, variantFormat.CharsToRemove));
                    sourceValues.Add($"{field}={value}");
                }
            }

            // Combine processed values
            var combinedValue = string.Join("", processedValues);

            // Determine prefix - check for conditional prefixes first
            var prefix = variantFormat.Prefix;
            // The first matching key overrides Prefix. When the element exists but no key matches,
            // Prefix stays in force and the element's text is listed first in SourceValues under
            // the KOPFTEXT label.
            if (variantFormat.ConditionalPrefixes != null && !string.IsNullOrEmpty(variantFormat.ConditionalPrefixes.Field))
            {
                var conditionValue = ExtractValue(content, variantFormat.ConditionalPrefixes.Field);
                if (!string.IsNullOrEmpty(conditionValue))
                {
                    var matched = false;
                    foreach (var kvp in variantFormat.ConditionalPrefixes.ValuePrefixMap)
                    {
                        if (conditionValue.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            prefix = kvp.Value;
                            matched = true;
                            break;
                        }
                    }
                    // In case no prefix match found, display KOPFTEXT in source values
                    if (!matched)
                    {
                        result.SourceValues = $"KOPFTEXT={conditionValue}, " + string.Join(", ", sourceValues);
                    }
                }
            }

            // Apply prefix
            if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(combinedValue))
            {
                // A prefix is never added to an empty value, so a message without field values
                // stays empty and callers treat it as having no position.
                result.Result = prefix + combinedValue;
            }
            else
            {
                result.Result = combinedValue;
            }

            // Ensure SourceValues is populated
            if (string.IsNullOrEmpty(result.SourceValues))
            {
                result.SourceValues = string.Join(", ", sourceValues);
            }

            return result;
        }

        /// <summary>
        /// Maps a buffer marker to its translation; an absent section gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetBufferTranslations()
        {
            return ConfigurationHandler.Configuration
                .GetSection("AppSettings:BufferTranslations")
                .Get<Dictionary<string, string>>()
                ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// A position is prefix;TB;place. A buffer position names a buffer in its TB part instead of
        /// an aisle; the buffer lies in the aisle of the reference, so "B;PUF" with {"PUF": "000;00"}
        /// and reference "R;12;034;05" gives "B;12;000;00". Anything else comes back as it is.
        /// </summary>
        public static string ApplyBufferTransformation(string position, string? lastSavedPosition)
        {
            var translations = GetBufferTranslations();
            var parts = position.Split(';');
            var bufferKey = FindBufferKey(parts, translations);
            var reference = lastSavedPosition?.Split(';');
            if (bufferKey == null || reference == null || reference.Length < 2 || FindBufferKey(reference, translations) != null)
            {
                return position;
            }

            return string.Join(";", parts[0], reference[1], translations[bufferKey]);
        }

        private static string? FindBufferKey(string[] parts, Dictionary<string, string> translations)
        {
            return parts.Length < 2
                ? null
                : translations.Keys.FirstOrDefault(key => parts[1].Contains(key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The display name and colour of the position's prefix part from AppSettings:PrefixDisplay;
        /// an unlisted prefix part shows as it is, in black.
        /// </summary>
        public static (string prefix, Color color) GetPrefixDisplayInfo(string position)
        {
            var prefix = position.Split(';')[0];
            var display = ConfigurationHandler.Configuration.GetSection($"AppSettings:PrefixDisplay:{prefix}");
            if (string.IsNullOrEmpty(display["Name"]))
            {
                return (prefix, Color.Black);
            }

            return (display["Name"]!, Color.FromName(display["Color"] ?? "Black"));
        }

        /// <summary>
        /// "R;12;034;05" shows as "12-034-05"; a position without ';' shows as it is.
        /// </summary>
        public static string FormatPositionForDisplay(string position)
        {
            var parts = position.Split(';');
            return parts.Length < 2 ? position : string.Join("-", parts.Skip(1));
        }

        private static readonly Regex XmlTagRegex = new(
            @"<([^>]+)>([^<]+)</\1>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}

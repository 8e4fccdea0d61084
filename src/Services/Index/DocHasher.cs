/*
 * Computes a content fingerprint for an index document. Compute writes the JsonObject again in
 * compact form with relaxed escaping, skipping the fields in Excluded, and returns the lower-case
 * hex SHA-256 of those bytes, which is 64 chars. IsExcluded exposes the same set to callers.
 * Properties are written in the object's own order, so the same fields in another order give
 * another hash.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public static class DocHasher
{
    //fields left out of the content hash
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "SearchText",
        "IndexVersionId",
        IndexFields.NewestOn,
    };

    public static bool IsExcluded(string fieldName)
    {
        return fieldName != null && Excluded.Contains(fieldName);
    }

    //content hash of the document without the excluded fields
    public static string Compute(JsonObject document)
    {
        if (document == null)
        {
            return null;
        }

        var buffer = new ArrayBufferWriter<byte>(4096);

        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            writer.WriteStartObject();

            foreach (var kv in document)
            {
                if (Excluded.Contains(kv.Key))
                {
                    continue;
                }

                writer.WritePropertyName(kv.Key);

                // A property whose value is null is still written, as JSON null, so its presence
                // affects the hash.
                if (kv.Value == null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    //WriteTo does not mutate the node
                    kv.Value.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
        }

        return Convert.ToHexString(SHA256.HashData(buffer.WrittenSpan)).ToLowerInvariant();
    }

    /// <summary>
    /// The encoder and indentation shape the hashed bytes, so changing either changes every
    /// computed hash.
    /// </summary>
    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };
}

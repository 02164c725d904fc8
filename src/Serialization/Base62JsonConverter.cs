/*
 * Lets a long be read from either a Base62 string or a plain JSON number, and always writes it
 * back as a Base62 string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRALAVAN.Lib.Data.DbUtility.Serialization
{
    public class Base62JsonConverter : JsonConverter<long>
    {
        public override long Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Any other token, JSON null included, throws JsonException; Decode itself rejects
            // invalid characters and overflow with FormatException.
            return reader.TokenType switch
            {
                JsonTokenType.String => Base62Helper.Decode(reader.GetString()!),
                JsonTokenType.Number => reader.GetInt64(),
                _ => throw new JsonException($"Unexpected token type: {reader.TokenType}")
            };
        }

        public override void Write(
            Utf8JsonWriter writer,
            long value,
            JsonSerializerOptions options)
        {
            // 编码并以字符串写入
            writer.WriteStringValue(Base62Helper.Encode(value));
        }
    }
}

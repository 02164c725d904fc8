/*
 * Tests Base62 encoding of snowflake IDs and how JSON and API docs use it. Base62Helper must
 * round-trip values and reject bad digits, overflow and negatives. [Snowflake] on a long writes
 * Base62 text and reads either text or a number. The client JSON options do the same for the Id of
 * any ISnowflakeEntity and for [Snowflake] properties, while other longs stay numeric. The API-doc
 * descriptor reports such properties as strings with an example.
 */
using System.Text.Json;
using DRALAVAN.Lib.ApiDocs.Core;
using DRALAVAN.Lib.Data.DbUtility.DataFeature;
using DRALAVAN.Lib.Data.DbUtility.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DRALAVAN.Lib.Data.DbUtility.Tests;

public class SerializationTests
{
    /// <summary>
    /// Id counts as a snowflake through the interface and CustomerId through the attribute; Title
    /// and Parent are plain properties.
    /// </summary>
    public class Order : ISnowflakeEntity
    {
        public long Id { get; set; }
        public string? Title { get; set; }
        [Snowflake] public long CustomerId { get; set; }
        public Order? Parent { get; set; }
    }

    /// <summary>
    /// It has neither the interface nor the attribute, so its Id stays a number.
    /// </summary>
    public class PlainRow
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// A null expected value checks only the round trip; 0 encodes as the single digit "0".
    /// </summary>
    [Theory]
    [InlineData(0L, "0")]
    [InlineData(1234567890123456789L, null)]
    [InlineData(long.MaxValue, "AzL8n0Y58m7")]
    public void Base62_round_trips(long value, string? expected)
    {
        var encoded = Base62Helper.Encode(value);
        if (expected != null) Assert.Equal(expected, encoded);
        Assert.Equal(value, Base62Helper.Decode(encoded));
        Assert.True(Base62Helper.TryDecode(encoded, out var decoded));
        Assert.Equal(value, decoded);
    }

    /// <summary>
    /// "12-3" contains a character outside the alphabet; "AzL8n0Y58m8" is the long.MaxValue
    /// encoding with its last digit one higher, so it overflows a long.
    /// </summary>
    [Theory]
    [InlineData("12-3")]
    [InlineData("AzL8n0Y58m8")]
    public void Base62_rejects_invalid_characters_and_overflow(string input)
    {
        Assert.Throws<FormatException>(() => Base62Helper.Decode(input));
        Assert.False(Base62Helper.TryDecode(input, out _));
    }

    [Fact]
    public void Base62_encode_rejects_negative_numbers()
    {
        // Negative values have no encoding and throw ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => Base62Helper.Encode(-1));
    }

    [Fact]
    public void Snowflake_attribute_writes_base62_and_reads_string_or_number()
    {
        var json = JsonSerializer.Serialize(new PlainRowWithAttribute { Ref = 238328 });
        // 238328 is 62 cubed, so it encodes as "1000", a quoted string.
        Assert.Equal("{\"Ref\":\"1000\"}", json);
        Assert.Equal(238328, JsonSerializer.Deserialize<PlainRowWithAttribute>(json)!.Ref);
        // A JSON number is read as well as a Base62 string.
        Assert.Equal(42, JsonSerializer.Deserialize<PlainRowWithAttribute>("{\"Ref\":42}")!.Ref);
    }

    public class PlainRowWithAttribute
    {
        [Snowflake] public long Ref { get; set; }
    }

    [Fact]
    public void Client_options_write_entity_id_as_base62_and_keep_other_ids_numeric()
    {
        var options = SnowflakeUtility.GetSnowflakeClientDJsonOptions();
        var order = new Order { Id = 62, Title = "单号", CustomerId = 61 };

        var json = JsonSerializer.Serialize(order, options);
        using var doc = JsonDocument.Parse(json);
        // Names are written in camelCase; Id 62 becomes "10" (1×62 + 0), and CustomerId 61 becomes
        // "z", the highest single digit.
        Assert.Equal("10", doc.RootElement.GetProperty("id").GetString());
        Assert.Equal("z", doc.RootElement.GetProperty("customerId").GetString());
        // Non-ASCII text is written as it is rather than escaped.
        Assert.Contains("单号", json);
        Assert.Equal(62, JsonSerializer.Deserialize<Order>(json, options)!.Id);

        var plain = JsonSerializer.Serialize(new PlainRow { Id = 62 }, options);
        // Without the interface, the same Id value stays the number 62.
        Assert.Equal("{\"id\":62}", plain);
    }

    [Fact]
    public void Client_options_serialize_object_graph_with_cycle()
    {
        var order = new Order { Id = 1 };
        // The self-reference would stop default System.Text.Json serialization; here it only has
        // to finish and still write the Id.
        order.Parent = order;

        var json = JsonSerializer.Serialize(order, SnowflakeUtility.GetSnowflakeClientDJsonOptions());

        Assert.Contains("\"id\":\"1\"", json);
    }

    [Fact]
    public void Api_doc_policy_describes_snowflake_properties_with_xml_examples()
    {
        var xml = Path.Combine(Path.GetTempPath(), $"doc-{Guid.NewGuid():N}.xml");
        // Reflection names nested types with '+' but XML doc IDs use '.', so the member ID reads
        // P:...SerializationTests.Order.Id.
        var typeName = typeof(Order).FullName!.Replace('+', '.');
        File.WriteAllText(xml, $"""
            <?xml version="1.0"?>
            <doc><members>
              <member name="P:{typeName}.Id"><summary>编号</summary><example>3Xk9</example></member>
            </members></doc>
            """);
        try
        {
            using var provider = new ServiceCollection().AddSnowflakeApiDocPolicy([xml]).BuildServiceProvider();
            var descriptor = provider.GetRequiredService<ISnowflakeSchemaDescriptor>();

            // Id takes its example from the XML file; CustomerId has no XML entry yet still gets a
            // string type with an example; Title and PlainRow.Id give null.
            Assert.Equal(new SnowflakeDocMetadata("string", "3Xk9"), descriptor.Evaluate(typeof(Order), typeof(Order).GetProperty("Id")!));
            Assert.Equal(new SnowflakeDocMetadata("string", "8M0kX"), descriptor.Evaluate(typeof(Order), typeof(Order).GetProperty("CustomerId")!));
            Assert.Null(descriptor.Evaluate(typeof(Order), typeof(Order).GetProperty("Title")!));
            Assert.Null(descriptor.Evaluate(typeof(PlainRow), typeof(PlainRow).GetProperty("Id")!));
        }
        finally
        {
            // The temporary XML file is deleted even when an assertion fails.
            File.Delete(xml);
        }
    }
}

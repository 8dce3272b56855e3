/*
 * Covers Json parsing of nested values, number types and escapes, the rejection of malformed text,
 * and App's config round trip. The config tests rely on Fixture.Reset pointing App at a fresh
 * folder and setting the profile Steve with 6144 MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlbeRia;
using Xunit;

public class JsonAndConfigTests
{
    [Fact]
    public void ParsesNestedValuesAndRoundTripsEscapes()
    {
        // 12345678901 exceeds int but fits a long; -2.5e1 is not a whole-number text, so it parses
        // as the double -25.
        var d = Json.Parse(" {\"a\": {\"b\": [1, -2.5e1, true, false, null, \"x\"]}, \"n\": 12345678901, \"s\": \"\\u00e9\\n\\\"\\\\\\/\"} ");
        var list = (List<object>)((Dictionary<string, object>)d["a"])["b"];
        Assert.Equal(1, Convert.ToInt32(list[0]));
        Assert.Equal(-25.0, Convert.ToDouble(list[1]));
        Assert.Equal(new object[] { true, false, null, "x" }, list.GetRange(2, 4));
        Assert.Equal(12345678901L, Convert.ToInt64(d["n"]));
        Assert.Equal("é\n\"\\/", d["s"]);
        string tricky = "кот \"q\" \\ \t\r\n\u0001/";
        Assert.Equal(tricky, Json.Parse("{\"v\":" + Json.Str(tricky) + "}")["v"]);
    }

    [Fact]
    public void MalformedTextThrows()
    {
        // Each case fails at a different step: empty input, unclosed object, missing value,
        // trailing comma, bad literal, unterminated string, unknown escape, missing comma,
        // non-object root, trailing text and a lone minus.
        foreach (string bad in new[] { "", "{", "{\"a\":}", "{\"a\":1,}", "{\"a\":tru}", "{\"a\":\"x}", "{\"a\":\"\\q\"}", "{\"a\":1 \"b\":2}", "[1]", "{} x", "{\"a\":-}" })
            Assert.ThrowsAny<Exception>(() => Json.Parse(bad));
    }

    [Fact]
    public void SavedProfileIsReadAtTheNextStart()
    {
        Fixture.Reset();
        // Quotes in the nick and the path check that SaveConfig escapes them.
        App.Nick = "St\"eve"; App.InstallDir = "/games/my \"pack\""; App.RamMB = 8192;
        App.SaveConfig();
        App.Nick = ""; App.InstallDir = ""; App.RamMB = 0;
        App.LoadConfig();
        Assert.Equal("St\"eve", App.Nick);
        Assert.Equal("/games/my \"pack\"", App.InstallDir);
        Assert.Equal(8192, App.RamMB);
    }

    [Fact]
    public void UnreadableConfigLeavesTheDefaults()
    {
        Fixture.Reset();
        // A truncated config must not throw out of LoadConfig; the values from Fixture.Reset stay,
        // and InstallDir gets some non-empty value.
        File.WriteAllText(App.ConfigPath, "{\"nick\":\"Alex\",\"ram\":");
        App.InstallDir = "";
        App.LoadConfig();
        Assert.Equal("Steve", App.Nick);
        Assert.Equal(6144, App.RamMB);
        Assert.NotEmpty(App.InstallDir);
    }
}

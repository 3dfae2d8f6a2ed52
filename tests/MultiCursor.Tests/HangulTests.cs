using MultiCursor.Windows.Engine;
using Xunit;

namespace MultiCursor.Tests;

public class HangulTests
{
    /// 글쇠(소문자는 Shift 와 함께)를 넣고, 돌려받은 지우기·글자를 글 상자처럼 쌓는다.
    static string Type(string keys)
    {
        var composer = new Hangul();
        var text = "";
        foreach (var k in keys)
        {
            // back is how many trailing characters the composer takes back before adding;
            // text[..^back] throws if back exceeds the text built so far.
            var (back, add) = composer.Key(k, char.IsLower(k));
            text = text[..^back] + add;
        }
        return text;
    }

    [Theory]
    [InlineData("DKSSUD", "안녕")]
    [InlineData("DKSK", "아나")]
    [InlineData("DKSW", "앉")]
    [InlineData("DKFRH", "알고")]
    [InlineData("DHKD", "왕")]
    [InlineData("DMLTK", "의사")]
    [InlineData("rKtK", "까싸")]
    public void Keys_compose_syllables(string keys, string text) => Assert.Equal(text, Type(keys));

    [Fact]
    public void End_starts_a_new_syllable()
    {
        var composer = new Hangul();
        composer.Key('G', false);
        composer.End();
        // End closes the syllable begun by 'G', so 'K' deletes nothing and adds a lone vowel
        // instead of joining it.
        Assert.Equal((0, "ㅏ"), composer.Key('K', false));
    }
}

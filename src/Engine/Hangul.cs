namespace MultiCursor.Windows.Engine;

/// 두벌식 자판의 글쇠를 한글 음절로 모은다. WPF 없이 돈다.
/// Key 는 지울 글자 수(back)와 새로 칠 글자(text)를 준다 — 자라는 음절은 지우고 다시 친다.
public sealed class Hangul
{
    private const string Cho = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";
    private const string Jung = "ㅏㅐㅑㅒㅓㅔㅕㅖㅗㅘㅙㅚㅛㅜㅝㅞㅟㅠㅡㅢㅣ";
    private const string Jong = " ㄱㄲㄳㄴㄵㄶㄷㄹㄺㄻㄼㄽㄾㄿㅀㅁㅂㅄㅅㅆㅇㅈㅊㅋㅌㅍㅎ";
    // 세 글자씩: 앞 둘이 모여 셋째가 된다.
    private const string Vowels = "ㅗㅏㅘㅗㅐㅙㅗㅣㅚㅜㅓㅝㅜㅔㅞㅜㅣㅟㅡㅣㅢ";
    private const string Finals = "ㄱㅅㄳㄴㅈㄵㄴㅎㄶㄹㄱㄺㄹㅁㄻㄹㅂㄼㄹㅅㄽㄹㅌㄾㄹㅍㄿㄹㅎㅀㅂㅅㅄ";
    // A..Z 자리의 글자. 윗줄은 Shift 로 달라지는 것만.
    private const string Plain = "ㅁㅠㅊㅇㄷㄹㅎㅗㅑㅓㅏㅣㅡㅜㅐㅔㅂㄱㄴㅅㅕㅍㅈㅌㅛㅋ";
    private const string Shifted = "ㅁㅠㅊㅇㄸㄹㅎㅗㅑㅓㅏㅣㅡㅜㅒㅖㅃㄲㄴㅆㅕㅍㅉㅌㅛㅋ";

    private char cho, jung, jong;

    /// letter 는 'A'..'Z'.
    public (int back, string text) Key(char letter, bool shift)
    {
        var old = Shown();
        var c = (shift ? Shifted : Plain)[char.ToUpperInvariant(letter) - 'A'];
        var done = "";
        if (Jung.Contains(c))
        {
            if (jong != 0)
            {
                // 받침이 다음 음절의 첫소리로 넘어간다. 겹받침은 뒤쪽만.
                var split = Finals.IndexOf(jong) is var i and >= 0 && i % 3 == 2 ? Finals[i - 2] : '\0';
                var moved = split != 0 ? Finals[Finals.IndexOf(jong) - 1] : jong;
                jong = split;
                done = Shown();
                (cho, jung, jong) = (moved, c, '\0');
            }
            else if (jung != 0 && Join(Vowels, jung, c) is var v and not '\0') jung = v;
            else if (jung != 0) { done = Shown(); (cho, jung) = ('\0', c); }
            else jung = c;
        }
        else if (cho != 0 && jung != 0 && jong == 0 && Jong.Contains(c)) jong = c;
        else if (jong != 0 && Join(Finals, jong, c) is var f and not '\0') jong = f;
        else if (cho == 0 && jung == 0) cho = c;
        else { done = Shown(); (cho, jung, jong) = (c, '\0', '\0'); }
        var full = done + Shown();
        return full.StartsWith(old, StringComparison.Ordinal) ? (0, full[old.Length..]) : (old.Length, full);
    }

    /// 음절을 끝낸다. 다음 글쇠는 새 음절로.
    public void End() => (cho, jung, jong) = ('\0', '\0', '\0');

    private string Shown()
    {
        if (cho != 0 && jung != 0)
            return ((char)(0xAC00 + (Cho.IndexOf(cho) * 21 + Jung.IndexOf(jung)) * 28 + Jong.IndexOf(jong is '\0' ? ' ' : jong))).ToString();
        return cho != 0 ? cho.ToString() : jung != 0 ? jung.ToString() : "";
    }

    private static char Join(string table, char a, char b)
    {
        for (var i = 0; i < table.Length; i += 3)
            if (table[i] == a && table[i + 1] == b) return table[i + 2];
        return '\0';
    }
}

// 자체 시험이 부리는 시험 창: TestPad A|B <폴더>. 창 제목은 "MC TestPad A" 또는 "B".
// 글 상자는 바뀔 때마다 "TEXT <글 전체>", 단추는 누를 때마다 "BUTTON" 한 줄을 <폴더>/padA.txt(padB.txt)에 남긴다.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var file = Path.Combine(args[1], $"pad{args[0]}.txt");
        Directory.CreateDirectory(args[1]);
        File.WriteAllText(file, "");
        var box = new TextBox { Left = 12, Top = 12, Width = 320 };
        var button = new Button { Left = 12, Top = 48, Width = 120, Text = "Button" };
        box.TextChanged += (_, _) => File.AppendAllText(file, "TEXT " + box.Text + "\n");
        button.Click += (_, _) => File.AppendAllText(file, "BUTTON\n");
        var form = new Form { Text = "MC TestPad " + args[0], Width = 360, Height = 140, Controls = { box, button } };
        Application.Run(form);
    }
}

/*
 * Runs small scripts through the interpreter and checks the variables they leave behind. Most
 * facts pass script text to Main, which prepends a #main= header and makes lines end in CRLF
 * before Packer.Run executes it. Results are then read with GetVariable or by inspecting
 * Variables. Other facts drive the surrounding pieces directly: VirtualExecutable with its
 * exception event, ScriptEventManager loading, saving and raising events, interpreter execute
 * events, name and type helpers, and the XML dump of variables. Security rules are checked by
 * expecting AccessViolationException with particular message text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Automation_Internals;
using Drabevan.Reflection;
using Xunit;

namespace Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// Builds a script with a single #main section from body. Verbatim strings may carry bare
        /// LF line breaks, so they are turned into CRLF before the script is run with the given
        /// args.
        /// </summary>
        static Interpretor Main(string body, params string[] args)
        {
            return Packer.Run("#main=\r\n" + body.Replace("\n", "\r\n"), args);
        }

        [Fact]
        public void ValuesVariablesAndOperators()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Runs under a culture whose decimal separator is a comma, so literals such as 2.5 and
            // 2.5f must parse independently of the thread culture; the old culture is put back
            // after the run.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            var s = Main(@"var a = 5
dim b = ""q\""x\\y\tz""
new c = 2.5
int d = ""5""
char e = 'x'
float f = 2.5f
var col = #00FF00
var yes1 = yes
var on1 = on
var nul = nothing
var nl = newline
var sum = 7 + 3
var quot = 7 / 2
var dbl = 7.0 / 2
var mod = 7 % 3
var pow = 2 ^ 3
var cat = 7 & 3
var x = 1
x += 2
x *= 3
x++
x--
x--
var chain = 10 - 2 - 3
var prec = 2 * 3 + 4
var neg = 3 * -2
Version ver = ""1.2.3""");
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            Assert.Equal(5, s.GetVariable("a"));
            Assert.Equal("q\"x\\y\tz", s.GetVariable("b"));
            Assert.Equal(2.5, s.GetVariable("c"));
            // A string assigned to an int declaration is converted, so "5" becomes the number 5.
            Assert.Equal(5, s.GetVariable("d"));
            Assert.Equal('x', s.GetVariable("e"));
            Assert.Equal(2.5f, s.GetVariable("f"));
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), ((Color)s.GetVariable("col")).ToArgb());
            Assert.Equal(true, s.GetVariable("yes1"));
            Assert.Equal(true, s.GetVariable("on1"));
            Assert.Null(s.GetVariable("nul"));
            // The newline keyword yields CRLF.
            Assert.Equal("\r\n", s.GetVariable("nl"));
            Assert.Equal(10, s.GetVariable("sum"));
            // 7 / 2 is expected as 4, not 3 as in C# integer division, while 7.0 / 2 stays 3.5.
            Assert.Equal(4, s.GetVariable("quot"));
            Assert.Equal(3.5, s.GetVariable("dbl"));
            Assert.Equal(1, s.GetVariable("mod"));
            // ^ is exponentiation, not exclusive or, and & joins operands as text, so 7 & 3 gives
            // "73".
            Assert.Equal(8, s.GetVariable("pow"));
            Assert.Equal("73", s.GetVariable("cat"));
            // x goes 1, then 3 after += 2, 9 after *= 3, 10 after ++ and 8 after two --.
            Assert.Equal(8, s.GetVariable("x"));
            // 10 - 2 - 3 groups from the left to 5, 2 * 3 + 4 gives 10 so * binds tighter than +,
            // and unary minus works after an operator.
            Assert.Equal(5, s.GetVariable("chain"));
            Assert.Equal(10, s.GetVariable("prec"));
            Assert.Equal(-6, s.GetVariable("neg"));
            Assert.Equal(new Version(1, 2, 3), s.GetVariable("ver"));
        }

        [Fact]
        public void DotNetFromScripts()
        {
            var s = Main(@"Console.WriteLine(""from a script"")
var max = Math.Max(3, 9)
var cap = InBuilt.Capitalise(""hello world"")
var chain = ""hello"".Substring(1).ToUpper()
using System.Text
var sb = new StringBuilder(""ab"")
sb.Append(""cd"")
var empty = new StringBuilder()
var l = new List<string>()
l.Add(""one"")
l.Add(""two"")
l[1] = ""deux""
var l1 = l[1]
var xy = ""x-y"".Replace(""-"", nothing)
var n = new List<string>()
n.Add(""a"")
n.Add(nothing)
var ni = n.IndexOf(nothing)
var d = new Dictionary<string, int>()
d.Add(""k"", 3)
d[""k""] = 4
d[""k""] += 3
var dk = d[""k""]
var arr = l.ToArray()
arr[0] = ""un""
arr[0] += ""e""
var a0 = arr[0]
var f = new Form()
f.Text = ""x""
var w = f.Size.Width
f.Controls.Add(new Label())
f.Controls[0].Text = ""label""
with(f) {
.Text = ""withed""
.Width = 222
}
var mb = MessageBoxButtons.OK
l.Clear
var count = l.Count");
            Assert.Equal(9, s.GetVariable("max"));
            Assert.Equal("Hello World", s.GetVariable("cap"));
            Assert.Equal("ELLO", s.GetVariable("chain"));
            Assert.Equal("abcd", s.GetVariable("sb").ToString());
            Assert.Equal("", s.GetVariable("empty").ToString());
            Assert.Equal("deux", s.GetVariable("l1"));
            // Passing nothing as an argument passes null: Replace with null removes the dash, and
            // IndexOf finds the null element at index 1.
            Assert.Equal("xy", s.GetVariable("xy"));
            Assert.Equal(1, s.GetVariable("ni"));
            // Compound assignment works through an indexer: the entry goes 3, then 4 by plain
            // assignment, then 7.
            Assert.Equal(7, s.GetVariable("dk"));
            Assert.Equal("une", s.GetVariable("a0"));
            var form = (Form)s.GetVariable("f");
            // The Form keeps its default size, whose width is expected as 300.
            Assert.Equal(300, s.GetVariable("w"));
            // Inside with(f), lines starting with a dot set members on f, so the later value
            // overrides the earlier assignment of Text.
            Assert.Equal("withed", form.Text);
            Assert.Equal("label", form.Controls[0].Text);
            Assert.Equal(222, form.Width);
            Assert.Equal(MessageBoxButtons.OK, s.GetVariable("mb"));
            // l.Clear without parentheses still calls the method, leaving the count at 0.
            Assert.Equal(0, s.GetVariable("count"));
        }

        [Fact]
        public void IfExistsAndLoops()
        {
            var s = Main(@"var r = """"
var a = 5
if(a == 6) {
if(a == 5) {
r = r & ""X""
} else {
r = r & ""Y""
}
} elseif(a > 4) {
r = r & ""D""
} else {
r = r & ""E""
}
if(a < 0) {
r = r & ""F""
} else {
r = r & ""G""
}
if(a == 5) { r = r & ""H"" }
exists(""a"") {
r = r & ""I""
}
exists(""nope"") {
r = r & ""J""
}
var up = """"
for(int i = 1 to 3) {
up = up & i
}
var down = """"
for(int j = 3 to 1) {
down = down & j
}
var rep = 0
repeat(4) {
rep++
}
var n = 0
repeat(n) {
rep += 10
}
repeat(0) {
rep += 100
}
var l = new List<string>()
var fe = """"
foreach(var s in l) {
fe = fe & ""empty""
}
l.Add(""p"")
l.Add(""q"")
foreach(var s in l) {
fe = fe & s
}
var w = 0
while(w < 5) {
w++
}");
            Assert.Equal("DGHI", s.GetVariable("r"));
            Assert.Equal("123", s.GetVariable("up"));
            // A for loop whose start exceeds its end counts down.
            Assert.Equal("321", s.GetVariable("down"));
            // repeat with 0, whether literal or from a variable, runs no times, so rep stays 4
            // from repeat(4).
            Assert.Equal(4, s.GetVariable("rep"));
            // foreach over an empty list runs no body, and a second foreach may declare the loop
            // variable s again.
            Assert.Equal("pq", s.GetVariable("fe"));
            Assert.Equal(5, s.GetVariable("w"));
        }

        [Fact]
        public void BreaksAndTryCatch()
        {
            var s = Main(@"var b1 = 0
for(int i = 1 to 10) {
if(i == 3) {
break
}
b1 = i
}
var b2 = """"
for(int i = 1 to 3) {
for(int j = 1 to 3) {
if(j == 2) {
break 2
}
b2 = b2 & i & j
}
}
var b3 = """"
for(int k = 1 to 3) {
while(true) {
b3 = b3 & k
break for
}
b3 = b3 & ""after""
}
var b4 = """"
for(int m = 1 to 3) {
for(int n = 1 to 3) {
b4 = b4 & m & n
if(n == 2) {
break all
}
}
}
var b5 = """"
for(int p = 1 to 3) {
b5 = b5 & p
}
var caught = """"
try {
var bad = 1 / nothing
caught = ""not""
} catch(ex) {
caught = ex.GetType().Name
}
try {
var parsed = Int32.Parse(""x"")
} catch(ex) {
caught = caught & "" "" & ex.GetType().Name
}");
            // break leaves the loop at i == 3, so the last value written is 2.
            Assert.Equal(2, s.GetVariable("b1"));
            // break 2 leaves both loops the first time j reaches 2, so only the pair 1,1 is
            // recorded.
            Assert.Equal("11", s.GetVariable("b2"));
            // break for leaves the while and its enclosing for together, so "after" is never
            // appended and k never reaches 2.
            Assert.Equal("1", s.GetVariable("b3"));
            // break all ends every loop: pairs 1,1 and 1,2 are recorded, then nothing.
            Assert.Equal("1112", s.GetVariable("b4"));
            // A plain loop after all those breaks runs fully, so no break state carries over.
            Assert.Equal("123", s.GetVariable("b5"));
            // Dividing by nothing throws NullReferenceException and a failed Int32.Parse throws
            // FormatException. Each catch binds the exception to ex, and the line after the
            // failing one in the try block does not run.
            Assert.Equal("NullReferenceException FormatException", s.GetVariable("caught"));
        }

        [Fact]
        public void ComparisonsAndLinks()
        {
            var s = Main(@"var c = """"
if(1 == 1) { c = c & ""a"" }
if(1 IS 1) { c = c & ""b"" }
if(1 != 2) { c = c & ""c"" }
if(1 NOT 2) { c = c & ""d"" }
if(1 ISNOT 2) { c = c & ""e"" }
if(2 > 1) { c = c & ""f"" }
if(1 < 2) { c = c & ""g"" }
if(2 >= 2) { c = c & ""h"" }
if(2 <= 2) { c = c & ""i"" }
if(""ABC"" ~= ""abc"") { c = c & ""j"" }
if(""ABC"" LIKE ""abc"") { c = c & ""k"" }
if(""ABC"" ISLIKE ""abc"") { c = c & ""l"" }
if(1.4 ~= 1) { c = c & ""m"" }
if(""ABC"" !~ ""abd"") { c = c & ""n"" }
if(""ABC"" UNLIKE ""abd"") { c = c & ""o"" }
if(""ABC"" NOTLIKE ""abd"") { c = c & ""p"" }
if(""hello"" MATCHES ""h*o"") { c = c & ""q"" }
if(""hello"" !MATCHES ""x*"") { c = c & ""r"" }
if((1 == 1) AND (2 == 2)) { c = c & ""s"" }
if(1 == 2 OR 2 == 2) { c = c & ""t"" }
if(1 == 1 ANDALSO 2 == 2) { c = c & ""u"" }
if(1 == 2 ORELSE 2 == 2) { c = c & ""v"" }
if(1 == 1 && 2 == 2) { c = c & ""w"" }
if(1 == 2 || 2 == 2) { c = c & ""x"" }
if(1 == 1 AND (2 == 3 OR 3 == 3)) { c = c & ""y"" }
if(1 == 2 && 2 == 2) { c = c & ""!"" }
if(2 < 1) { c = c & ""!"" }
if(""ABC"" ~= ""abd"") { c = c & ""!"" }
if(""hello"" MATCHES ""x*"") { c = c & ""!"" }
var h = 0.5 * 4
if(h != 2) { c = c & ""!"" }
if(h NOT 2) { c = c & ""!"" }
if(h ISNOT 2) { c = c & ""!"" }
if(h != 3) { c = c & ""z"" }
if(""ab"" MATCHES ""*b*a*"") { c = c & ""!"" }
if(""ab"" MATCHES ""ab*b"") { c = c & ""!"" }
if(""abc"" MATCHES ""a*c"") { c = c & ""A"" }
var original = 1
if(1 == original) { c = c & ""B"" }");
            // Each true test appends one letter and each case that must be false appends !, so the
            // expected string fixes both sets. ~= and LIKE compare strings ignoring case and hold
            // for 1.4 against 1. 0.5 * 4 equals 2, so the not-equal forms fail. MATCHES applies *
            // wildcards in order, so ab matches neither *b*a* nor ab*b. AND, OR, ANDALSO, ORELSE,
            // && and || combine with parentheses.
            Assert.Equal("abcdefghijklmnopqrstuvwxyzAB", s.GetVariable("c"));
        }

        [Fact]
        public void DynamicCodeDeletesAndLineForms()
        {
            var s = Main(@"exec ""var e1 = 4\r\n  \r\nvar e2 = e1 * 2""
set ""dyn"" = 42
var l = new List<string>()
l.Add(""a"")
set ""l[0]"" = ""b""
var f = new Form()
set ""f.Text"" = ""dyntext""
get got = ""dyn""
var tmp1 = 1
var tmp2 = 2
var keep = 3
delete tmp*
var da = 1
var db = 2
delete da, db
var single = 5
delete single
var joined = ""a"" & _
""b""
var semi = 3;
// var commented = 1
delete args");
            // exec runs a string as script lines, skipping the whitespace-only line between them,
            // so e2 is 4 * 2.
            Assert.Equal(8, s.GetVariable("e2"));
            // set assigns through a name given as text, which may include an indexer or a property
            // path; get reads a variable named by text.
            Assert.Equal("b", ((List<string>)s.GetVariable("l"))[0]);
            Assert.Equal("dyntext", ((Form)s.GetVariable("f")).Text);
            Assert.Equal(42, s.GetVariable("got"));
            // delete accepts a * pattern, a comma list or a single name, and a // line is never
            // run, so none of these names exist; keep is untouched by tmp*.
            foreach (string gone in new[] { "tmp1", "tmp2", "da", "db", "single", "commented" })
                Assert.False(s.Variables.ContainsKey(gone), gone);
            Assert.Equal(3, s.GetVariable("keep"));
            // A trailing _ continues a line onto the next, and a trailing semicolon is accepted.
            Assert.Equal("ab", s.GetVariable("joined"));
            Assert.Equal(3, s.GetVariable("semi"));
            // delete args leaves args in place.
            Assert.NotNull(s.GetVariable("args"));

            // delete * removes ordinary variables but keeps names starting with SYS_ and the
            // built-in App.
            s = Main("var SYS_kept = 1\nvar other = 2\ndelete *");
            Assert.True(s.Variables.ContainsKey("SYS_kept"));
            Assert.False(s.Variables.ContainsKey("other"));
            Assert.True(s.Variables.ContainsKey("App"));

            // Writing to the protected names args and App in any form must fail with a protected
            // message. This covers plain or compound assignment, redeclaration, set, get into, and
            // a typed declaration.
            foreach (string line in new[] { "args = 5", "args += 1", "var App = 1", "set \"args\" = 1", "get args = \"App\"", "Form App" })
                Assert.Contains("protected", Assert.Throws<AccessViolationException>(() => Main(line)).Message);
        }

        [Fact]
        public void ImportsBansAndScriptHelpers()
        {
            var s = Main(@"import System.Collections.Specialized
var nvc = new NameValueCollection()
var p = Path.Combine(""a"", ""b"")
import Ionic.Zip DotNetZip.dll
var zip = new ZipFile()
var yes = Script.If(1 == 1, ""yes"", ""no"")
var no = Script.If(1 == 2, ""yes"", ""no"")
var cast = Script.Cast(""int"", ""7"")
Script.Sleep(1)
var before = 1
Script.Exit()
var after = 1");
            // import brings a namespace into scope for later lines, and import with a file name
            // makes the types from that file usable, here ZipFile.
            Assert.NotNull(s.GetVariable("nvc"));
            Assert.Equal(Path.Combine("a", "b"), s.GetVariable("p"));
            Assert.Equal("Ionic.Zip.ZipFile", s.GetVariable("zip").GetType().FullName);
            Assert.Equal("yes", s.GetVariable("yes"));
            Assert.Equal("no", s.GetVariable("no"));
            // Script.Cast converts by a type name given as text, here "7" to the int 7.
            Assert.Equal(7, s.GetVariable("cast"));
            // Script.Exit stops the script, so the line after it never defines after.
            Assert.False(s.Variables.ContainsKey("after"));

            // Reaching types or assemblies through reflection, such as Type.GetType or .Assembly,
            // must be refused with a not permitted message.
            foreach (string line in new[] { "var t = Type.GetType(\"System.Threading.Thread\")", "var a = \"x\".GetType().Assembly", "var x = \"x\"\r\nx.GetType().Assembly.GetTypes()" })
                Assert.Contains("not permitted", Assert.Throws<AccessViolationException>(() => Main(line)).Message);
            // An assembly path leading outside the current directory is refused.
            Assert.Contains("current directory", Assert.Throws<AccessViolationException>(() => Main("import Ionic.Zip ../DotNetZip.dll")).Message);
            // using any of these namespaces is refused, including the interpreter's own.
            foreach (string ns in new[] { "Drabevan.Reflection", "System.Reflection", "System.Threading", "System.Security", "Automation_Internals" })
                Assert.Contains("not permitted", Assert.Throws<AccessViolationException>(() => Main("using " + ns)).Message);
        }

        [Fact]
        public void ExceptionsGoToTheEventWhenAsked()
        {
            Interpretor i;
            // The packed script is given to VirtualExecutable, which also hands back its
            // Interpretor through i.
            var exe = new VirtualExecutable(new string[0], false, Packer.Pack("#main=\r\nvar a = 1\r\nvar b = nothing.ToString()\r\n"), out i);
            Exception seen = null;
            // With CatchExceptionsToEvent set, the failure goes to ScriptExceptionThrown instead
            // of out of Execute. Lines count from the first line after the header, so the
            // exception's Data holds the failing line prefixed with LINE#2.
            exe.CatchExceptionsToEvent = true;
            exe.ScriptExceptionThrown += (sender, ex) => seen = ex;
            exe.Execute();
            Assert.StartsWith("LINE#2 var b", (string)seen.Data["script"]);
            Assert.Contains("LINE#2", Interpretor.ExceptionToString(seen));
        }

        [Fact]
        public void ScriptEventManagerLoadSaveAndRaise()
        {
            var manager = new ScriptEventManager(new Interpretor());
            // The header #greet=string who,int times declares typed parameters. The indented body
            // line counts as the script while the blank and // lines do not, and #empty= with no
            // body gives an unscripted event.
            manager.Load("#greet=string who,int times\r\n  var msg = who & times & times.GetType().Name\r\n\r\n// note\r\n#empty=\r\n", true);
            Assert.Equal(new[] { typeof(string), typeof(int) }, manager.GetEvent("greet").ParamTypes);
            Assert.Single(manager.GetEvent("greet").Script);
            Assert.Equal(new[] { "greet" }, Array.ConvertAll(manager.GetScriptedEvents(), e => e.Name));
            Assert.Equal(new[] { "empty" }, Array.ConvertAll(manager.GetUnscriptedEvents(), e => e.Name));
            Assert.True(manager.IsEventScripted("greet"));
            Assert.False(manager.IsEventScripted("missing"));
            // Arguments given as text are converted to the declared types, so "3" arrives as an
            // Int32.
            manager.RaiseEvent("greet", "x", "3");
            Assert.Equal("x3Int32", manager.Interpretor.GetVariable("msg"));

            // An event with a null script still survives a save and reload, making three events.
            manager.Add(new ScriptEventManager.ScriptEvent("none", new string[0], new Type[0], false, null));
            var ms = new MemoryStream();
            manager.Save(new StreamWriter(ms));
            var reloaded = new ScriptEventManager(new Interpretor());
            reloaded.Load(new StreamReader(new MemoryStream(ms.ToArray())), false);
            Assert.Equal(3, reloaded.GetEvents().Length);
            Assert.Equal(manager.GetEvent("greet").ParamTypes, reloaded.GetEvent("greet").ParamTypes);
            Assert.Equal(new[] { "who", "times" }, reloaded.GetEvent("greet").ParamNames);
            // The reloaded body line has its leading indentation removed.
            Assert.Equal("var msg = who & times & times.GetType().Name", reloaded.GetEvent("greet").Script[0]);
        }

        [Fact]
        public void InterpreterEventsAndNames()
        {
            var i = new Interpretor();
            var executed = new List<Interpretor.ScriptExecutedEventArgs>();
            i.ScriptExecutedEvent += (sender, e) => executed.Add(e);
            // Cancelling in the pre-execute handler skips the line that mentions skipped, so that
            // variable is never created.
            i.ScriptPreExecuteEvent += (sender, e) => e.Cancel = e.Script.Contains("skipped");
            var exe = new VirtualExecutable(i, "#main=\r\nvar a = 1\r\nvar skipped = 1\r\nvar b = nothing.Length\r\n");
            Assert.ThrowsAny<Exception>(() => exe.Execute());
            Assert.False(i.Variables.ContainsKey("skipped"));
            Assert.Equal(2, executed.Count);
            Assert.True(executed[0].Successful);
            Assert.Equal(1, executed[0].LineNumber);
            Assert.False(executed[1].Successful);
            Assert.NotNull(executed[1].Error);

            // A name is rejected if it starts with a digit, contains a hyphen, or is a type name
            // such as Form or a keyword such as with.
            Assert.True(i.ValidateVariableName("my_var1").OK);
            Assert.False(i.ValidateVariableName("1abc").OK);
            Assert.False(i.ValidateVariableName("a-b").OK);
            Assert.False(i.ValidateVariableName("Form").OK);
            Assert.False(i.ValidateVariableName("with").OK);

            // Type lookup understands jagged array syntax and fully qualified names from other
            // loaded assemblies.
            Assert.Equal(typeof(int[][]), i.FindObjectType("int[][]"));
            Assert.Equal("System.Xml.Linq.XElement", i.FindObjectType("System.Xml.Linq.XElement").FullName);
            // TypeToString writes C#-style generic and array names using aliases such as string
            // and int; with true, non-alias types carry their namespace joined by ::.
            Assert.Equal("List<string>", Interpretor.TypeToString(typeof(List<string>)));
            Assert.Equal("int[,]", Interpretor.TypeToString(typeof(int[,])));
            Assert.Equal("System::Text::StringBuilder", Interpretor.TypeToString(typeof(StringBuilder), true));
            Assert.Equal("Dictionary<string,System::Text::StringBuilder>", Interpretor.TypeToString(typeof(Dictionary<string, StringBuilder>), true));
        }

        [Fact]
        public void VariablesToXmlShowsValuesAndHidesSystemNames()
        {
            var i = new Interpretor();
            i.SetVariable("text", "a<b");
            i.SetVariable("number", 5);
            i.SetVariable("empty", null);
            i.SetVariable("list", new List<DateTime> { new DateTime(2020, 1, 2) });
            i.SetVariable("SYS_hidden", 1);
            var cyclic = new List<object>();
            cyclic.Add(cyclic);
            i.SetVariable("cyclic", cyclic);
            i.SetVariable("App", 1);
            // With false as the second argument, names starting with SYS_ and the built-in App are
            // left out; with true, SYS_ names appear.
            string xml = VariablesToXML.GetString(i.Variables, false, true);
            // Values are XML-escaped and a null variable becomes an empty element. List items
            // appear as Item elements named by index, with their properties nested one tab deeper
            // per level.
            Assert.Contains("<Variable Name=\"text\" Type=\"System.String\">a&lt;b</Variable>", xml);
            Assert.Contains("<Variable Name=\"number\" Type=\"System.Int32\">5</Variable>", xml);
            Assert.Contains("<Variable Name=\"empty\" />", xml);
            Assert.Contains("<Item Name=\"0\" Type=\"System.DateTime\">", xml);
            Assert.Contains("\t\t\t\t<Property Name=\"Year\" Type=\"System.Int32\">2020</Property>", xml);
            // The self-containing list would recurse without end; the dump stops past three levels
            // and writes a notice instead.
            Assert.Contains("Data hidden, only showing up to 3 tiers deep", xml);
            Assert.DoesNotContain("SYS_hidden", xml);
            Assert.DoesNotContain("\"App\"", xml);
            Assert.Contains("SYS_hidden", VariablesToXML.GetString(i.Variables, true, true));
            // With false as the third argument, the list variable is not written at all.
            Assert.DoesNotContain("\"list\"", VariablesToXML.GetString(i.Variables, false, false));
        }
    }
}

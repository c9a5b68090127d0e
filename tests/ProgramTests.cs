// Runs the programs as the README does, under Mono from bin/, on tree files written here.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using IBM.Dortalix;
using Xunit;

public abstract class ProgramTests
{
    /// <summary>
    /// Folder holding the test assembly. Each program is looked up here, and the folder is put at
    /// the front of the child's PATH.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Each test gets its own new folder under the temp path, named by a fresh GUID, because xUnit
    /// makes a new instance for every test. Files from one test never clash with another's.
    /// </summary>
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    /// <summary>
    /// Overwrites any file of that name in Dir. The full path is returned so the call can be passed
    /// straight in as a program argument.
    /// </summary>
    protected string Write(string name, string text)
    {
        File.WriteAllText(In(name), text);
        return In(name);
    }

    protected string In(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// Each argument is wrapped in double quotes and joined with spaces, so a path that holds a
    /// space, such as "my schema.xsd", reaches the program as a single argument. Relative paths
    /// resolve against Dir, the working directory.
    /// </summary>
    protected (int code, string output) Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" \"" + string.Join("\" \"", args) + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Dir,
        };
        // Putting Bin first means files next to the tests win over any others of the same name on
        // PATH.
        info.EnvironmentVariables["PATH"] = Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using (Process process = Process.Start(info))
        {
            // All of stdout is read before waiting. If the wait came first, a child that fills the
            // pipe buffer would block and the test would hang.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    /// <summary>
    /// The xs prefix is bound to the XML Schema namespace so XPath can name schema elements.
    /// Unprefixed paths, as used for the .mms files, match elements in no namespace.
    /// </summary>
    protected static XmlNodeList Select(string file, string xpath)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(file);
        XmlNamespaceManager names = new XmlNamespaceManager(doc.NameTable);
        names.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
        return doc.SelectNodes(xpath, names);
    }
}

public class SchemaExportTests : ProgramTests
{
    /// <summary>
    /// Always exports type Root to t.xsd and t.log in Dir, and fails unless the log is empty and
    /// the exit code is 0. Later Select calls in the same test read this same t.xsd.
    /// </summary>
    XmlNodeList Export(string tree, string xpath)
    {
        var (code, output) = Run("dtxxsdexport.exe", Write("t.tree", tree), "Root", In("t.xsd"), In("t.log"));
        Assert.Equal("", File.ReadAllText(In("t.log")));
        Assert.Equal(0, code);
        return Select(In("t.xsd"), xpath);
    }

    [Fact]
    public void ExportWritesTheSchemaAndPrintsTheTree()
    {
        // The tree text has a comment line and a blank line. Its member "Line:1:s" gives min 1
        // with maxOccurs 'unbounded', as the last assert checks.
        var (code, output) = Run("dtxxsdexport.exe", Write("order.tree", "# an order\ngroup Order sequence Header Line:1:s\n\ngroup Header sequence Number\nitem Number number\ngroup Line sequence Product\nitem Product text\n"), "Order", In("order.xsd"), In("order.log"));

        Assert.Equal(0, code);
        // The tree is printed to stdout two spaces deeper per level, with the root already
        // indented by two.
        Assert.Equal("  Order\n    Header\n      Number\n    Line\n      Product\n", output);
        Assert.Equal("", File.ReadAllText(In("order.log")));
        // Compile throws if the written file is not a valid XSD, so this step checks the schema as
        // a whole.
        XmlSchemaSet set = new XmlSchemaSet();
        set.Add(null, In("order.xsd"));
        set.Compile();
        Assert.Equal(1, Select(In("order.xsd"), "/xs:schema/xs:element[@name='Order']/xs:complexType/xs:sequence/xs:element[@name='Header']//xs:element[@name='Number' and @type='xs:integer']").Count);
        Assert.Equal(1, Select(In("order.xsd"), "//xs:element[@name='Line' and @maxOccurs='unbounded']//xs:element[@name='Product' and @type='xs:string']").Count);
    }

    [Fact]
    public void GroupKindsAndRangesBecomeParticlesAndOccurs()
    {
        // Worked cases: "Seq:0:1" gives minOccurs 0 and no maxOccurs, since 1 is the default.
        // "Pick:2:5" writes both bounds. "Bag:1:s" drops minOccurs and sets maxOccurs to
        // unbounded. The kinds sequence, choice and unordered become xs:sequence, xs:choice and
        // xs:all.
        string tree = "group Root sequence Seq:0:1 Pick:2:5 Bag:1:s\ngroup Seq sequence A\ngroup Pick choice A\ngroup Bag unordered B\nitem A text\nitem B text\n";

        Assert.Equal(1, Export(tree, "//xs:element[@name='Seq' and @minOccurs='0' and not(@maxOccurs)]/xs:complexType/xs:sequence").Count);
        Assert.Equal(1, Select(In("t.xsd"), "//xs:element[@name='Pick' and @minOccurs='2' and @maxOccurs='5']/xs:complexType/xs:choice").Count);
        Assert.Equal(1, Select(In("t.xsd"), "//xs:element[@name='Bag' and not(@minOccurs) and @maxOccurs='unbounded']/xs:complexType/xs:all").Count);
    }

    [Fact]
    public void SharedTypesAreDefinedOnceAndUsedInBothPlaces()
    {
        // Address and Phone each sit under both Home and Work. The group becomes one named
        // complexType, used by two Address_4 elements. The item becomes one global element,
        // Phone_6, which is pulled in twice by ref.
        string tree = "group Root sequence Home Work\ngroup Home sequence Address Phone\ngroup Work sequence Address Phone\ngroup Address sequence Street\nitem Street text\nitem Phone text\n";

        Assert.Equal(1, Export(tree, "/xs:schema/xs:complexType[@name='Address_4_Type']/xs:sequence/xs:element[@name='Street']").Count);
        Assert.Equal(2, Select(In("t.xsd"), "//xs:element[@name='Address_4' and @type='Address_4_Type']").Count);
        Assert.Equal(1, Select(In("t.xsd"), "/xs:schema/xs:element[@name='Phone_6' and @type='xs:string']").Count);
        Assert.Equal(2, Select(In("t.xsd"), "//xs:element[@ref='Phone_6']").Count);
    }

    [Fact]
    public void ItemsGetTheirBuiltInTypeOrTheirValues()
    {
        // A syntax item becomes a named simpleType restricting xs:string, with one enumeration per
        // value, kept in the order written.
        string tree = "group Root sequence N D S\nitem N number\nitem D datetime\nitem S syntax open paid\n";

        Assert.Equal(1, Export(tree, "//xs:element[@name='N' and @type='xs:integer']").Count);
        Assert.Equal(1, Select(In("t.xsd"), "//xs:element[@name='D' and @type='xs:dateTime']").Count);
        Assert.Equal(1, Select(In("t.xsd"), "//xs:element[@name='S' and @type='S_4_Type']").Count);
        XmlNodeList values = Select(In("t.xsd"), "/xs:schema/xs:simpleType[@name='S_4_Type']/xs:restriction[@base='xs:string']/xs:enumeration/@value");
        Assert.Equal(new[] { "open", "paid" }, new[] { values[0].Value, values[1].Value });
    }

    [Fact]
    public void SiblingsWithOneNameGetUniqueNames()
    {
        // The member Note and the item Note_2 sit side by side under Root. They come out as Note_2
        // and Note_23, so the sibling names stay distinct. The Note under Memo has another parent
        // and is not part of this check.
        string tree = "group Root sequence Note Note_2 Memo\ngroup Note sequence Text\nitem Note_2 text\ngroup Memo sequence Note\nitem Text text\n";

        XmlNodeList names = Export(tree, "/xs:schema/xs:element[@name='Root']/xs:complexType/xs:sequence/xs:element/@name");
        Assert.Equal(new[] { "Note_2", "Note_23", "Memo" }, new[] { names[0].Value, names[1].Value, names[2].Value });
    }

    [Fact]
    public void ANameThatIsNoXmlNameIsEscapedOnce()
    {
        // A name starting with a digit is no XML name. Its first character is encoded as _x0031_,
        // and the result must not be encoded a second time.
        Assert.Equal("_x0031_st", Export("group Root sequence 1st\nitem 1st text\n", "//xs:sequence/xs:element/@name")[0].Value);
    }

    [Fact]
    public void ATypeNotInTheTreeIsLoggedAndNoSchemaIsWritten()
    {
        // On failure the exit code is 1, the log names the missing type, and no schema file is
        // left behind.
        var (code, output) = Run("dtxxsdexport.exe", Write("t.tree", "item Root text\n"), "Nope", In("t.xsd"), In("t.log"));

        Assert.Equal(1, code);
        Assert.Contains("Nope", File.ReadAllText(In("t.log")));
        Assert.False(File.Exists(In("t.xsd")));
    }
}

public class MapTests : ProgramTests
{
    [Fact]
    public void MapWritesTheMapItsCardsAndOneRulePerOutputItem()
    {
        Write("in.tree", "group Customer sequence Id Name Street\nitem Id number\nitem Name text\nitem Street text\n");
        Write("out.tree", "group Contact sequence Name Address Phone\ngroup Address sequence Street\nitem Name text\nitem Street text\nitem Phone text\n");

        // Arguments in order are: the .mms path, map name, input tree, type, data file, output
        // tree, type, data file, and log. The tree names are relative and resolve in Dir.
        var (code, output) = Run("Dortalix.exe", "map", In("c.mms"), "ToContact", "in.tree", "Customer", "in.txt", "out.tree", "Contact", "out.txt", In("c.log"));

        Assert.Equal(0, code);
        Assert.Equal("", File.ReadAllText(In("c.log")));
        Assert.Equal(1, Select(In("c.mms"), "/MMS[@mapcount='1']/Map[@name='ToContact']/Input[@number='1' and @name='Customer' and @typetree='in.tree' and @type='Customer' and @file='in.txt']").Count);
        Assert.Equal(1, Select(In("c.mms"), "/MMS/Map/Output[@number='1' and @name='Contact' and @typetree='out.tree' and @type='Contact' and @file='out.txt']").Count);
        // One Rule per item of the output type, in tree order. objectset is the item followed by
        // its parents, joined by colons. objectrule is "=Name" when the input type has an item of
        // that name; it is empty for Phone, which Customer lacks.
        XmlNodeList rules = Select(In("c.mms"), "/MMS/Map/Rule");
        Assert.Equal(3, rules.Count);
        Assert.Equal("Name:Contact =Name", rules[0].Attributes["objectset"].Value + " " + rules[0].Attributes["objectrule"].Value);
        Assert.Equal("Street:Address:Contact =Street", rules[1].Attributes["objectset"].Value + " " + rules[1].Attributes["objectrule"].Value);
        Assert.Equal("Phone:Contact ", rules[2].Attributes["objectset"].Value + " " + rules[2].Attributes["objectrule"].Value);
    }

    [Fact]
    public void LaterMapsAreClonedMapsInOrder()
    {
        // Mms is used in-process here, and its m_doc document is read directly.
        Mms mms = new Mms();
        mms.AddMap("First");
        mms.AddInput(1, "In", "in.tree", "In", "in.txt");
        // The Input added to First shows up under Third, as the test name says later maps are
        // clones. mapcount tracks the number of maps.
        mms.AddMap("Second");
        mms.AddMap("Third");

        Assert.Equal(3, mms.MapCount);
        Assert.Equal("3", mms.m_doc.SelectSingleNode("/MMS/@mapcount").Value);
        XmlNodeList names = mms.m_doc.SelectNodes("/MMS/Map/@name");
        Assert.Equal(new[] { "First", "Second", "Third" }, new[] { names[0].Value, names[1].Value, names[2].Value });
        Assert.Equal("In", mms.m_doc.SelectSingleNode("/MMS/Map[@name='Third']/Input/@name").Value);
    }

    [Fact]
    public void AnOutputTypeNotInTheTreeIsLogged()
    {
        Write("t.tree", "item Root text\n");

        // The exit code is not checked. Only the log and the absent .mms file are.
        Run("Dortalix.exe", "map", In("c.mms"), "M", "t.tree", "Root", "in.txt", "t.tree", "Nope", "out.txt", In("c.log"));

        Assert.Contains("Nope", File.ReadAllText(In("c.log")));
        Assert.False(File.Exists(In("c.mms")));
    }
}

public class ExportTests : ProgramTests
{
    [Fact]
    public void ExportWritesTheSchemaToAPathWithASpaceAndGivesZero()
    {
        // Stdout ends with the exit code on a line of its own.
        var (code, output) = Run("Dortalix.exe", "export", Write("t.tree", "item Root text\n"), "Root", In("my schema.xsd"), In("t.log"));

        Assert.Equal(0, code);
        Assert.EndsWith("\n0\n", output);
        Assert.Equal(1, Select(In("my schema.xsd"), "/xs:schema/xs:element[@name='Root' and @type='xs:string']").Count);
    }

    [Fact]
    public void ExportOfATypeNotInTheTreeLeavesTheLogAndGivesOne()
    {
        var (code, output) = Run("Dortalix.exe", "export", Write("t.tree", "item Root text\n"), "Nope", In("t.xsd"), In("t.log"));

        Assert.Equal(1, code);
        // On failure stdout holds nothing but the exit code.
        Assert.Equal("1\n", output);
        Assert.Contains("Nope", File.ReadAllText(In("t.log")));
    }
}

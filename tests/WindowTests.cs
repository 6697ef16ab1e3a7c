using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Reads the built Godlike.exe without running it (WPF does not run here): its embedded resources
/// must be the ones Init opens, and its Window.xaml must hold every element that Godlike.cs looks up
/// by name, as a type that the lookup's cast accepts.
/// </summary>
public class WindowTests {
    const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    static string Setting(string key) =>
        typeof(WindowTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    /// <summary>
    /// Writes out each foreach over a literal array of names once per name, so that a lookup such
    /// as Btn(n) in its body reads as Btn("Play").
    /// </summary>
    static string Unroll(string code) {
        var unrolled = new StringBuilder(code);
        foreach (Match loop in Regex.Matches(code, @"foreach\(string (\w+) in new\[\]\{([^}]*)\}\)\{")) {
            int end = loop.Index + loop.Length;
            for (int depth = 1; depth > 0; end++) depth += code[end] == '{' ? 1 : code[end] == '}' ? -1 : 0;
            string body = code.Substring(loop.Index + loop.Length, end - loop.Index - loop.Length);
            foreach (Match name in Regex.Matches(loop.Groups[2].Value, "\"\\w+\""))
                unrolled.Append(Regex.Replace(body, @"\(" + loop.Groups[1].Value + "([,)])", "(" + name.Value + "$1"));
        }
        return unrolled.ToString();
    }

    [Fact]
    public void WindowHoldsEveryElementAndResourceThatTheCodeAsksFor() {
        string code = Unroll(File.ReadAllText(Setting("Code")));
        var lookups = Regex.Matches(code, @"\bGet<([\w.]+)>\(""(\w+)""\)").Select(m => (m.Groups[2].Value, m.Groups[1].Value))
            .Concat(Regex.Matches(code, @"\bText\(""(\w+)""\)").Select(m => (m.Groups[1].Value, "TextBlock")))
            .Concat(Regex.Matches(code, @"\b(?:Btn|Action)\(""(\w+)""").Select(m => (m.Groups[1].Value, "Button")))
            .Distinct().ToList();
        var resources = Regex.Matches(code, @"\bEmbedded\(""([^""]+)""\)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(3, resources.Count);

        string path = Setting("Exe");
        using var context = new MetadataLoadContext(new PathAssemblyResolver(Directory.GetFiles(Setting("Framework"), "*.dll").Append(path)));
        Assembly exe = context.LoadFromAssemblyPath(path);
        Assert.Subset(exe.GetManifestResourceNames().ToHashSet(), resources.ToHashSet());

        // Types are looked up as XAML does: in the CLR namespaces that WPF maps to its presentation namespace.
        var wpf = new[] { "PresentationFramework", "PresentationCore", "WindowsBase" }.Select(context.LoadFromAssemblyName).ToList();
        var namespaces = wpf.SelectMany(a => a.GetCustomAttributesData())
            .Where(a => a.AttributeType.Name == "XmlnsDefinitionAttribute" && (string)a.ConstructorArguments[0].Value == Presentation)
            .Select(a => (string)a.ConstructorArguments[1].Value).ToList();
        Type Find(string name) => (name.Contains('.') ? new[] { name } : namespaces.Select(n => n + "." + name))
            .SelectMany(full => wpf.Select(a => a.GetType(full))).FirstOrDefault(t => t != null);

        XDocument xaml;
        using (Stream stream = exe.GetManifestResourceStream("Window.xaml")) xaml = XDocument.Load(stream);
        Assert.Equal(XName.Get("Window", Presentation), xaml.Root.Name);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        foreach (var (name, cast) in lookups) {
            var element = xaml.Descendants().SingleOrDefault(e => (string)(e.Attribute(x + "Name") ?? e.Attribute("Name")) == name);
            Assert.True(element != null, name + " is not in Window.xaml");
            Assert.True(element.Name.Namespace == Presentation && Find(cast).IsAssignableFrom(Find(element.Name.LocalName)),
                name + " is a " + element.Name.LocalName + ", which the cast to " + cast + " rejects");
        }
    }
}

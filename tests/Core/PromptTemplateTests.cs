/*
 * Covers PromptTemplate placeholder rendering and its citation flag. It then shows that templates
 * survive two round trips: through the SettingsStore file, which writes enums by name, and through
 * a default-options JsonSerializer round trip, which writes them as numbers.
 */
using System.Text.Json;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;

namespace Solvitro.Tests.Core;

public class PromptTemplateTests
{
    [Test]
    public void Render_FillsEveryPlaceholder_AndBlankForNull()
    {
        var t = new PromptTemplate("T", "sys", "{transcript}|{question}|{notes}|{anchors}", ContextMode.LastN);
        // A null notes value renders as an empty string, so the field between the second and third
        // pipes is blank.
        Assert.That(t.Render("tr", "q?", null!, "a"), Is.EqualTo("tr|q?||a"));
        Assert.That(t.Cites, Is.False);
        Assert.That(t.WithCitations().Cites, Is.True);
    }

    [Test]
    public void Templates_RoundTrip_ThroughSettingsFile_AndDefaultOptions()
    {
        var home = Directory.CreateTempSubdirectory("solvitro-settings-").FullName;
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at a fresh temporary folder keeps SettingsStore away from the
        // real settings. The finally block restores the old value and deletes the folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var settings = new AppSettings();
            settings.PromptTemplates.Add(new PromptTemplate("Mine", "s", "u {question}", ContextMode.LastQuestionFromOthers, includeProfile: true).WithCitations());
            SettingsStore.Save(settings);
            Assert.That(File.ReadAllText(SettingsStore.SettingsPath), Does.Contain("\"LastQuestionFromOthers\""));
            var loaded = SettingsStore.Load();
            // The loaded templates are new objects, so this comparison holds only if each equals
            // its saved counterpart, including ContextMode and the citation flag.
            Assert.That(loaded.PromptTemplates, Is.EqualTo(settings.PromptTemplates));

            // SettingsWindow's Cancel snapshot uses the default options: enums as numbers.
            var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings))!;
            Assert.That(copy.PromptTemplates, Is.EqualTo(settings.PromptTemplates));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(home, true);
        }
    }
}

using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// A provider (or catalog) choice for a selector: the stable value, the human
/// label, and whether it can currently be used. Any ComboBox bound to this type
/// renders the label.
/// </summary>
public sealed record ProviderOption(string Value, string Label, bool IsViable)
{
    /// <summary>
    /// Returning the label lets a ComboBox that shows items by their string form display the label
    /// instead of the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A refiner backend choice: engine value plus the human label.</summary>
public sealed record RefinerEngineOption(string Engine, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// One editable row in the prompt-template list. Built-ins are
/// <see cref="IsBuiltIn"/>; everything (built-in or not) is editable.
/// </summary>
public sealed class TemplateEditItem : System.ComponentModel.INotifyPropertyChanged
{
    public bool IsBuiltIn { get; init; }

    /// <summary>Carried through unedited, so a saved template keeps asking for citations.</summary>
    public bool Cites { get; init; }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    private string _systemPrompt = string.Empty;
    public string SystemPrompt
    {
        get => _systemPrompt;
        set => Set(ref _systemPrompt, value);
    }

    private string _userTemplate = string.Empty;
    public string UserTemplate
    {
        get => _userTemplate;
        set => Set(ref _userTemplate, value);
    }

    private Solvitro.Core.Llm.ContextMode _defaultContext;
    public Solvitro.Core.Llm.ContextMode DefaultContext
    {
        get => _defaultContext;
        set => Set(ref _defaultContext, value);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Always raises PropertyChanged, even when the new value equals the old one, so a binding that
    /// writes back on change can trigger another notification round.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The initializer goes through the setters, but no handler can be attached yet, so no change
    /// events are raised.
    /// </summary>
    public static TemplateEditItem From(Solvitro.Core.Llm.PromptTemplate template, bool isBuiltIn) => new()
    {
        IsBuiltIn = isBuiltIn,
        Cites = template.Cites,
        Name = template.Name,
        SystemPrompt = template.SystemPrompt,
        UserTemplate = template.UserTemplate,
        DefaultContext = template.DefaultContext,
    };

    /// <summary>
    /// Only the name is trimmed; prompt text keeps its whitespace. The result never takes the
    /// user's profile along, even when the row came from a built-in.
    /// </summary>
    public Solvitro.Core.Llm.PromptTemplate ToTemplate() =>
        new(Name.Trim(), SystemPrompt, UserTemplate, DefaultContext, includeProfile: false) { Cites = Cites };
}

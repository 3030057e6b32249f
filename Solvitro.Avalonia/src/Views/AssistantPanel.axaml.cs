using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class AssistantPanel : UserControl
{
    // The composer stacks the moment it can no longer hold {text + Answer + buttons} on one
    // line.
    private const double StackBelowWidth = 400;

    // The delivery tiles go two-by-two below this width and sit in one row of four above it.
    private const double TwoByTwoBelowWidth = 460;

    /// <summary>
    /// Null until the first layout pass, so the first call to ApplyComposerLayout always positions
    /// the children.
    /// </summary>
    private bool? _stacked;

    public AssistantPanel()
    {
        InitializeComponent();

        // Tunnel, so Enter is seen before the multi-line box takes it as a newline.
        AskBox.AddHandler(KeyDownEvent, OnAskKeyDown, RoutingStrategies.Tunnel);
        QuestionList.ItemTemplate = new FuncDataTemplate<QueuedQuestion>((_, _) => BuildQueuedQuestionButton());

        Composer.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                // A width of 0 means the composer has not been measured yet, so it keeps the
                // one-line posture rather than stacking on the first pass.
                ApplyComposerLayout(Composer.Bounds.Width > 0 && Composer.Bounds.Width < StackBelowWidth);
                if (Composer.Bounds.Width > 0) // measured, not the first-pass 0 that stays stale
                    DeliveryTiles.Columns = Composer.Bounds.Width < TwoByTwoBelowWidth ? 2 : 4;
            }
        };
    }

    // Enter (not Shift+Enter) sends — the established chat convention. The outcome is the
    // view model's CanSendDirect guard, so an empty ask or while replying is a silent no-op.
    private void OnAskKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Checking CanExecute first keeps Enter from running the command when the view model's
            // guard refuses it.
            if (DataContext is MainViewModel vm && vm.Llm.SendDirectCommand.CanExecute(null))
                vm.Llm.SendDirectCommand.Execute(null);
            // Handled even when nothing is sent, so a plain Enter never inserts a newline;
            // Shift+Enter falls through to the text box.
            e.Handled = true;
        }
    }

    // One method positions the composer's children in both postures. Guarded so a resize
    // inside one posture does not churn the layout.
    private void ApplyComposerLayout(bool stacked)
    {
        if (_stacked == stacked) return;
        _stacked = stacked;

        if (stacked)
        {
            Place(AskBox, 0, 0, 4, new Thickness(0, 0, 0, 8));
            Place(AnswerButton, 1, 0, 1, new Thickness(0));
            AnswerButton.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            Place(AskBox, 0, 1, 1, new Thickness(0));
            Place(AnswerButton, 0, 0, 1, new Thickness(0, 0, 8, 0));
            AnswerButton.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // In both postures the Send, Stop and More buttons share one row: below the ask box when
        // stacked, beside it otherwise.
        var row = stacked ? 1 : 0;
        Grid.SetRow(SendButton, row);
        Grid.SetRow(StopButton, row);
        Grid.SetRow(MoreButton, row);
    }

    private static void Place(Control control, int row, int column, int span, Thickness margin)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, span);
        control.Margin = margin;
    }
}

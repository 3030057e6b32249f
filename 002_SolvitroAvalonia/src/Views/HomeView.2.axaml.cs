using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace Solvitro.Avalonia.Views
{
    public partial class HomeView : UserControl
    {
        private static void Populate(HomeView view)
        {
            // When eb is set it does the population and the runtime service provider path below is
            // skipped.
            if (eb != null)
            {
                eb.Invoke(view);
                return;
            }

            ec(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_8
        {
            private static object FindStaticResource(IServiceProvider serviceProvider, string key)
            {
                // Resources are looked up on the root object first and then on the application;
                // when neither holds the key, null is returned and the caller's property gets
                // null.
                if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider
                    && rootProvider.RootObject is IResourceHost host
                    && host.TryFindResource(key, out var value))
                {
                    return value;
                }

                if (Application.Current != null && Application.Current.TryFindResource(key, out var appValue))
                {
                    return appValue;
                }

                return null;
            }

            public static object Build_1(IServiceProvider serviceProvider)
            {
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                var root = new Panel();

                var border = new Border();
                root.Children.Add(border);
                border.Name = "bd";
                nameScope?.Register("bd", border);
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                // The border and the shade read the same "Radius.Md" value so the shade's corners
                // match the card's.
                border.SetValue(Border.CornerRadiusProperty, FindStaticResource(serviceProvider, "Radius.Md"), BindingPriority.Template);
                border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                // An identity ScaleTransform is set up front so the press effect has a transform
                // to animate from; the 90 ms transition below eases each change to it.
                border.SetValue(Visual.RenderTransformProperty, new ScaleTransform(), BindingPriority.Template);
                border.SetValue(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(90),
                        Easing = Easing.Parse("CubicEaseOut")
                    }
                }, BindingPriority.Template);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

                var scrim = new Border();
                root.Children.Add(scrim);
                scrim.Name = "scrim";
                nameScope?.Register("scrim", scrim);
                // The shade sits above the content in the same panel, so it must not take pointer
                // input or it would swallow the clicks meant for the card.
                scrim.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
                scrim.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
                scrim.SetValue(Border.CornerRadiusProperty, FindStaticResource(serviceProvider, "Radius.Md"), BindingPriority.Template);
                // Unlike the radius, the shade brush is bound to the resource, so it follows later
                // changes to "App.HoverScrim".
                scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("App.HoverScrim"));
                // Opacity rises from zero through this 180 ms transition, so the hover shade fades
                // in and out rather than appearing at once.
                scrim.SetValue(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(180),
                        Easing = Easing.Parse("CubicEaseOut")
                    }
                }, BindingPriority.Template);

                return root;
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object Build_3(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("home-card");
                // The fixed width keeps every card the same size, so the wrapping panel lines them
                // up in even columns; the right and bottom margins give the gap between cards.
                button.Width = 344;
                button.MinHeight = 96;
                button.Margin = new Thickness(0, 0, 8, 8);
                // The binding walks up to the enclosing HomeView because each card's own
                // DataContext is its item, while the open command lives on the view's model.
                button.Bind(Button.CommandProperty, new Binding("DataContext.CommandVM.OpenHomeCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(HomeView)
                    }
                });
                // An empty binding passes the card's whole item as the command parameter, so the
                // command receives the item to open.
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Bind(ToolTip.TipProperty, new Binding("Label"));

                var stack = new StackPanel();
                button.Content = stack;

                var label = new TextBlock();
                stack.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontWeight = FontWeight.SemiBold;
                label.SetValue(TextBlock.FontSizeProperty, FindStaticResource(serviceProvider, "Type.Body"));
                // The title keeps to a single line and ends in an ellipsis when too long; the
                // tooltip below shows the full text.
                label.TextWrapping = TextWrapping.NoWrap;
                label.TextTrimming = TextTrimming.CharacterEllipsis;

                var caption = new TextBlock();
                stack.Children.Add(caption);
                caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
                caption.Classes.Add("caption");
                caption.Margin = new Thickness(0, 4, 0, 0);
                // Long captions stop at three lines with an ellipsis, which keeps card heights
                // close to one another.
                caption.MaxLines = 3;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                // The caption is hidden when HasCaption is false, so a card without one leaves no
                // empty line before the detail text.
                caption.Bind(Visual.IsVisibleProperty, new Binding("HasCaption"));

                var meta = new TextBlock();
                stack.Children.Add(meta);
                meta.Bind(TextBlock.TextProperty, new Binding("MetaText"));
                meta.Classes.Add("caption");
                meta.Margin = new Thickness(0, 6, 0, 0);

                return button;
            }

            public static object Build_4(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }
        }
    }
}

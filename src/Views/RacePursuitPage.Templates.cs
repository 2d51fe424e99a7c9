/*
 * Builds one list row as a ViewCell whose seven-column grid shows the bound item's Index, its Name
 * and SelectedCar.Nombre or its Alias, its Laps above a fixed caption, and its Message. Which name
 * block shows depends on the IsLandscape flag of the BindingContext of an element named "root",
 * which is found through a chain of name scopes. Static styles, fonts and converters come from the
 * first parent resource dictionary that holds the key, falling back to the application's
 * resources. Text colors and the row background use dynamic resources, so they follow later
 * changes to those resources.
 */
#pragma warning disable
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Evvilio.Views {
    
    
    /// <summary>
    /// RacePursuitPage
    /// </summary>
    public partial class RacePursuitPage : global::Microsoft.Maui.Controls.ContentPage {
        private sealed partial class fr {
            /// <summary>
            /// Each call returns a new ViewCell with its own NameScope, so the "stackParent" name
            /// registered for one row does not clash with the same name in other rows.
            /// </summary>
            internal object LoadDataTemplate() {
                NameScope nameScope = new NameScope();
                // FindByName walks this array front to back, so a name in the new cell scope wins
                // over the same name in the scopes listed after it.
                INameScope[] nameScopes = new INameScope[] { nameScope, _scope139, _scope124, _scope112, _scope108, _scope37, _scope9, _scope0 };

                ViewCell viewCell = new ViewCell();
                NameScope.SetNameScope(viewCell, nameScope);

                StackLayout stackParent = new StackLayout();
                ((INameScope)nameScope).RegisterName("stackParent", stackParent);
                // An existing StyleId is kept; only a null one is replaced with the registered
                // name.
                if (stackParent.StyleId == null) {
                    stackParent.StyleId = "stackParent";
                }
                stackParent.Orientation = StackOrientation.Vertical;
                stackParent.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark");
                stackParent.Margin = new Thickness(0, 2, 0, 0);
                stackParent.HeightRequest = 50;
                stackParent.HorizontalOptions = LayoutOptions.FillAndExpand;
                stackParent.VerticalOptions = LayoutOptions.CenterAndExpand;

                Grid grid = new Grid {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                // There is one fixed 50-unit row and seven equal star columns, so at a width of
                // 700 each column gets 100.
                grid.RowDefinitions.Add(new RowDefinition(new GridLength(50)));
                for (int column = 0; column < 7; column++) {
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                }

                // The lookup runs once per row and throws KeyNotFoundException when no scope holds
                // "root", in which case no cell is built. Bindings below use root as their source,
                // so IsLandscape is read from root's BindingContext, not from the row item.
                object root = FindByName(nameScopes, "root");

                Label indexLabel = new Label();
                Grid.SetRow(indexLabel, 0);
                Grid.SetColumn(indexLabel, 0);
                ApplyLabelResources(indexLabel, "BigBigTitleStyle", "White");
                indexLabel.VerticalTextAlignment = TextAlignment.Center;
                indexLabel.HorizontalTextAlignment = TextAlignment.Center;
                indexLabel.SetBinding(Label.TextProperty, new Binding("Index"));
                indexLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                indexLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                grid.Children.Add(indexLabel);

                StackLayout nameStack = new StackLayout {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 0
                };
                Grid.SetRow(nameStack, 0);
                Grid.SetColumn(nameStack, 1);
                // nameStack and aliasLabel both sit in column 1 and bind IsVisible to the same
                // IsLandscape flag. aliasLabel's binding goes through the boolInverse converter.
                nameStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsLandscape", source: root));

                Label nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                ApplyLabelResources(nameLabel, "MainTitleStyle", "White");
                nameLabel.VerticalTextAlignment = TextAlignment.Start;
                nameLabel.HorizontalTextAlignment = TextAlignment.Start;
                nameLabel.HorizontalOptions = LayoutOptions.Start;
                nameLabel.VerticalOptions = LayoutOptions.Start;
                nameStack.Children.Add(nameLabel);

                Label carLabel = new Label();
                // This nested path is relative to the row item, so it reads the Nombre property of
                // whatever object SelectedCar holds.
                carLabel.SetBinding(Label.TextProperty, new Binding("SelectedCar.Nombre"));
                ApplyLabelResources(carLabel, "NormalTitleStyle", "Light_Gray");
                carLabel.VerticalTextAlignment = TextAlignment.Start;
                carLabel.HorizontalTextAlignment = TextAlignment.Start;
                carLabel.HorizontalOptions = LayoutOptions.Start;
                carLabel.VerticalOptions = LayoutOptions.Start;
                nameStack.Children.Add(carLabel);
                grid.Children.Add(nameStack);

                Label aliasLabel = new Label();
                Grid.SetRow(aliasLabel, 0);
                Grid.SetColumn(aliasLabel, 1);
                aliasLabel.SetBinding(Label.TextProperty, new Binding("Alias"));
                ApplyLabelResources(aliasLabel, "MainTitleStyle", "White");
                aliasLabel.VerticalTextAlignment = TextAlignment.Start;
                aliasLabel.HorizontalTextAlignment = TextAlignment.Start;
                aliasLabel.HorizontalOptions = LayoutOptions.Start;
                aliasLabel.VerticalOptions = LayoutOptions.Center;
                // The converter is resolved from resources at build time, so a missing
                // "boolInverse" key throws before the cell exists.
                aliasLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsLandscape", converter: (IValueConverter)FindStaticResource("boolInverse"), source: root));
                grid.Children.Add(aliasLabel);

                StackLayout lapsStack = new StackLayout {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 0
                };
                Grid.SetRow(lapsStack, 0);
                Grid.SetColumn(lapsStack, 2);

                Label lapsLabel = new Label();
                lapsLabel.SetBinding(Label.TextProperty, new Binding("Laps"));
                ApplyLabelResources(lapsLabel, "BigTitleStyle", "White");
                lapsLabel.VerticalTextAlignment = TextAlignment.Start;
                lapsLabel.HorizontalTextAlignment = TextAlignment.Center;
                lapsLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                lapsLabel.VerticalOptions = LayoutOptions.Start;
                lapsStack.Children.Add(lapsLabel);

                Label lapCaptionLabel = new Label();
                ApplyLabelResources(lapCaptionLabel, "MainTitleStyle", "Light_Gray");
                // The caption is a fixed string rather than a binding, so it shows the same text
                // in every row.
                lapCaptionLabel.Text = "LAP";
                lapCaptionLabel.VerticalTextAlignment = TextAlignment.Start;
                lapCaptionLabel.HorizontalOptions = LayoutOptions.Center;
                lapsStack.Children.Add(lapCaptionLabel);
                grid.Children.Add(lapsStack);

                Label messageLabel = new Label();
                Grid.SetRow(messageLabel, 0);
                Grid.SetColumn(messageLabel, 3);
                // The span covers columns 3 through 6, four of the seven stars. At a width of 700
                // that is 400 units, less 8 of padding on each side.
                Grid.SetColumnSpan(messageLabel, 4);
                messageLabel.SetBinding(Label.TextProperty, new Binding("Message"));
                ApplyLabelResources(messageLabel, "BigTitleStyle", "White");
                messageLabel.Padding = new Thickness(8, 0);
                messageLabel.VerticalTextAlignment = TextAlignment.End;
                messageLabel.HorizontalTextAlignment = TextAlignment.End;
                messageLabel.HorizontalOptions = LayoutOptions.End;
                messageLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(messageLabel);

                stackParent.Children.Add(grid);
                viewCell.View = stackParent;
                return viewCell;
            }

            /// <summary>
            /// The text color is a dynamic resource and follows runtime changes. The style and the
            /// font are resolved once when the row is built. The font is set as a local value, so
            /// it takes precedence over any FontFamily the style sets.
            /// </summary>
            private void ApplyLabelResources(Label label, string styleKey, string textColorKey) {
                label.SetDynamicResource(Label.TextColorProperty, textColorKey);
                label.SetValue(VisualElement.StyleProperty, FindStaticResource(styleKey));
                label.SetValue(Label.FontFamilyProperty, FindStaticResource("BoldFont"));
            }

            /// <summary>
            /// Searches parentValues in order and returns the first hit. It skips providers whose
            /// resource dictionary was never created and ones that lack the key, then tries
            /// Application.Current the same way. A key found nowhere throws KeyNotFoundException.
            /// </summary>
            private object FindStaticResource(string key) {
                foreach (object parent in parentValues) {
                    if (parent is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out object value)) {
                        return value;
                    }
                }
                if (Application.Current is IResourcesProvider application && application.IsResourcesCreated && application.Resources.TryGetValue(key, out object applicationValue)) {
                    return applicationValue;
                }
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            /// <summary>
            /// Returns the first non-null result across the scopes. A null scope in the array is
            /// skipped instead of throwing, and a name that resolves to null is treated as absent,
            /// so the search moves on and finally throws.
            /// </summary>
            private static object FindByName(INameScope[] nameScopes, string name) {
                foreach (INameScope scope in nameScopes) {
                    object value = scope?.FindByName(name);
                    if (value != null) {
                        return value;
                    }
                }
                throw new KeyNotFoundException($"Can not find the object referenced by `{name}`");
            }
        }
    }
}

/*
 * Builds the visual card for one home provider in code: a rounded bordered panel with a title
 * button, refresh and delete icon buttons, and a traffic bar with a caption. Displayed values,
 * enabled states and the selected style come from reflection bindings on the card's data context,
 * so one built tree works for whatever item it inherits. Button clicks go to MainWindow handlers,
 * and the window is found through the root-object service that RootProvider supplies. Each
 * button's Tag holds the provider Id, so the shared handlers can tell which card was clicked.
 * Localized text and theme brushes come from resource observables, so they follow resource
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hands the window to ProviderCard.Build as the root object, so the card's buttons reach its
    /// handlers.
    /// </summary>
    private sealed class RootProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        /// <summary>
        /// Only a request for IRootObjectProvider returns this object; any other service type
        /// yields null, so Build's lookup relies on that exact type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private static class ProviderCard
    {
        public static Control Build(IServiceProvider? serviceProvider)
        {
            // A null provider, or a root that is not a MainWindow, leaves root null. The card is
            // still built and bound, but its buttons get no Click handlers.
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;

            var card = new Border();
            card.Classes.Add("provider-card");
            // Adds the "selected" style class while the bound Selected value is true and removes
            // it otherwise, so provider-card.selected styles can highlight the card.
            card.BindClass("selected", new ReflectionBinding("Selected"), null);
            card.Margin = new Thickness(0, 0, 0, 4);
            card.Padding = new Thickness(10, 5, 10, 5);
            card.CornerRadius = new CornerRadius(12, 12, 12, 12);
            card.BorderThickness = new Thickness(1, 1, 1, 1);

            var stack = new StackPanel
            {
                Spacing = 2
            };
            card.Child = stack;

            var header = new Grid();
            stack.Children.Add(header);
            // The star column gives the title all the width left after the two fixed 30-pixel icon
            // columns.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(30, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(30, GridUnitType.Pixel))
            };
            header.ColumnSpacing = 2;

            var titleButton = new Button();
            // The title button gets no Grid.SetColumn call, so it stays in column 0, the star
            // column.
            header.Children.Add(titleButton);
            titleButton.Classes.Add("provider-title");
            if (root != null)
            {
                titleButton.Click += root.ChooseHomeProvider;
            }
            // The Click handlers read the provider Id from the sender's Tag, and the refresh and
            // delete buttons are tagged the same way.
            titleButton.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            titleButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanSelect"));
            titleButton.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name"));

            var title = new EmojiTextBlock();
            titleButton.Content = title;
            title.Bind(EmojiTextBlock.SourceTextProperty, new ReflectionBinding("Name"));
            title.FontSize = 16;
            title.FontWeight = FontWeight.SemiBold;
            // Ellipsis trimming on a single line keeps a long provider name inside the star column
            // instead of pushing the icon buttons aside.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxLines = 1;

            var refreshButton = new Button();
            header.Children.Add(refreshButton);
            Grid.SetColumn(refreshButton, 1);
            refreshButton.Classes.Add("provider-icon");
            if (root != null)
            {
                refreshButton.Click += root.RefreshHomeProvider;
            }
            refreshButton.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            refreshButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanRefresh"));
            // The tooltip and the automation name share one resource key, so sighted users and
            // screen readers get the same label.
            refreshButton.Bind(ToolTip.TipProperty, refreshButton.GetResourceObservable("Loc_EB3C6DE3F4BA09B7"));
            refreshButton.Bind(AutomationProperties.NameProperty, refreshButton.GetResourceObservable("Loc_EB3C6DE3F4BA09B7"));

            var refreshIcon = new DalnetoIcon();
            refreshButton.Content = refreshIcon;
            refreshIcon.Kind = "refresh";
            refreshIcon.Width = 16;
            refreshIcon.Height = 16;
            refreshIcon.Bind(DalnetoIcon.StrokeProperty, refreshIcon.GetResourceObservable("DalnetoMuted"));

            var deleteButton = new Button();
            header.Children.Add(deleteButton);
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Classes.Add("provider-icon");
            if (root != null)
            {
                deleteButton.Click += root.DeleteHomeProvider;
            }
            deleteButton.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            deleteButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanDelete"));
            deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Loc_6451DE59D03D26FD"));
            deleteButton.Bind(AutomationProperties.NameProperty, deleteButton.GetResourceObservable("Loc_6451DE59D03D26FD"));

            var deleteIcon = new DalnetoIcon();
            deleteButton.Content = deleteIcon;
            deleteIcon.Kind = "trash";
            deleteIcon.Width = 16;
            deleteIcon.Height = 16;
            deleteIcon.Bind(DalnetoIcon.StrokeProperty, deleteIcon.GetResourceObservable("DalnetoMuted"));

            var trafficBar = new ProgressBar();
            stack.Children.Add(trafficBar);
            // The bar and the caption below both bind to HasTraffic, so they show or hide
            // together.
            trafficBar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasTraffic"));
            trafficBar.Minimum = 0;
            // With a 0 to 100 range, RemainingPercent fills the bar proportionally; for example, a
            // value of 25 fills a quarter of its width.
            trafficBar.Maximum = 100;
            trafficBar.Bind(RangeBase.ValueProperty, new ReflectionBinding("RemainingPercent"));
            trafficBar.Height = 4;
            trafficBar.Bind(TemplatedControl.ForegroundProperty, trafficBar.GetResourceObservable("DalnetoAccent"));
            trafficBar.Bind(TemplatedControl.BackgroundProperty, trafficBar.GetResourceObservable("DalnetoBorder"));

            var trafficText = new TextBlock();
            stack.Children.Add(trafficText);
            trafficText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasTraffic"));
            trafficText.Bind(TextBlock.TextProperty, new ReflectionBinding("Traffic"));
            trafficText.FontSize = 10;
            trafficText.Bind(TextBlock.ForegroundProperty, trafficText.GetResourceObservable("DalnetoMuted"));

            // The card is returned without a data context of its own, so every ReflectionBinding
            // above resolves against whatever context it inherits once placed.
            return card;
        }
    }
}

using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

/// <summary>
/// Finds someone to ring: suggested people while the field is empty, matching contacts
/// while typing, and the typed number itself once it looks like one. Picking raises
/// <see cref="Picked"/> with the number and the name (null when there is none).
/// </summary>
public partial class ContactSearch : UserControl
{
    private const int MaxRows = 6;
    private AppState? _appState;
    private string _verb = "Call";

    public event Action<string, string?>? Picked;

    /// <summary>What a row does, as in "Call +44…".</summary>
    public string Verb
    {
        get => _verb;
        set { _verb = value; Refresh(); }
    }

    public string? Placeholder
    {
        get => Field.Watermark;
        set => Field.Watermark = value;
    }

    public ContactSearch()
    {
        InitializeComponent();
        Field.TextChanged += (_, _) => Refresh();
        Field.KeyDown += (_, e) =>
        {
            // Enter takes the first row, so a typed number can be rung without the mouse.
            if (e.Key != Key.Enter || Results.Children.FirstOrDefault() is not Button { Tag: ValueTuple<string, string?>(var number, var name) })
                return;
            e.Handled = true;
            Pick(number, name);
        };
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Field.Focus());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_appState is not null) _appState.PropertyChanged -= OnStateChanged;
        _appState = DataContext as AppState;
        if (_appState is not null) _appState.PropertyChanged += OnStateChanged;
        Refresh();
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppState.Contacts) or nameof(AppState.SuggestedPeople))
            Dispatcher.UIThread.Post(Refresh);
    }

    private void Pick(string number, string? name)
    {
        Field.Text = "";
        Picked?.Invoke(number, name);
    }

    private void Refresh()
    {
        Results.Children.Clear();
        if (_appState is null) return;
        var query = (Field.Text ?? "").Trim();

        if (query.Length == 0)
        {
            foreach (var person in _appState.SuggestedPeople.Take(MaxRows))
                Results.Children.Add(Row(person.Label, person.Reason, person.Number, person.Name ?? ""));
            return;
        }

        // A typed number is offered first: it is what was asked for, even if a contact has it.
        var digits = new string(query.Where(char.IsDigit).ToArray());
        if (digits.Length >= 3 && query.All(c => char.IsDigit(c) || " +-()".Contains(c)))
            Results.Children.Add(Row(_verb + " " + query, null, "+" + digits, null));

        var key = digits.Length >= 3 ? AppState.ContactKey(query) : null;
        var matches = _appState.Contacts.Where(c =>
                (c.Name?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (key is not null && AppState.ContactKey(c.PhoneNumber).Contains(key)))
            .Take(MaxRows);
        foreach (var contact in matches)
            Results.Children.Add(Row(contact.Label, contact.PhoneNumber, contact.PhoneNumber, contact.Name ?? ""));
    }

    private Button Row(string title, string? detail, string number, string? name)
    {
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 12, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock { Text = detail, FontSize = 10, Foreground = new SolidColorBrush(Color.Parse("#80FFFFFF")) });
        var row = new Button
        {
            Content = text,
            Tag = (number, name),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        row.Classes.Add("floaterControl");
        row.Click += (_, _) => Pick(number, name);
        return row;
    }
}

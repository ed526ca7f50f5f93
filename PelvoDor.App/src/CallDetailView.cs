/*
 * Code-behind for a recording's detail pane that follows the CallDetailViewModel set as
 * DataContext, rebuilds a metadata line of date, duration and tag chips when those change, and
 * turns the model's scroll requests into transcript scrolling. It builds small popup forms in code
 * for adding a tag, naming a speaker and sending an agreement to a calendar. These forms share one
 * popup slot, so opening one closes the previous. The remaining handlers forward XAML clicks and
 * keys to the model, reading the row model from the sender's DataContext.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using PelvoDor.Core;

namespace PelvoDor.App;

public partial class CallDetailView : UserControl
{
	/// <summary>
	/// The model whose events are currently subscribed, kept apart from DataContext so Show can
	/// still detach from the previous model after DataContext has already moved on.
	/// </summary>
	private CallDetailViewModel? shown;

	// One popup at a time: tags, speaker names and calendar events.
	private Popup? open;

	// The lengths, in minutes, a calendar event is offered with.
	private static readonly int[] Durations = [15, 30, 45, 60, 90, 120, 180];

	public CallDetailView()
	{
		InitializeComponent();
		// Every DataContext change goes through Show. A context of any other type counts as null,
		// which only detaches.
		DataContextChanged += (_, _) => Show(DataContext as CallDetailViewModel);
	}

	/// <summary>The embedded player's home.</summary>
	public ContentControl Player => PlayerHost;

	/// <summary>
	/// The handlers below that use Detail! assume a CallDetailViewModel is set, and this cast does
	/// not fall back to null for another type.
	/// </summary>
	private CallDetailViewModel? Detail => (CallDetailViewModel?)DataContext;

	/// <summary>Watches one recording, ending the previous one's watching.</summary>
	private void Show(CallDetailViewModel? detail)
	{
		// Detach first, so that tag changes or scroll requests from a previously shown recording
		// no longer reach these handlers.
		if (shown is not null)
		{
			shown.PropertyChanged -= DetailChanged;
			shown.Tags.CollectionChanged -= TagsChanged;
			shown.ScrollToSegment -= ScrollTo;
		}

		shown = detail;
		if (detail is null)
		{
			return;
		}

		detail.PropertyChanged += DetailChanged;
		detail.Tags.CollectionChanged += TagsChanged;
		detail.ScrollToSegment += ScrollTo;
		RebuildMeta();
	}

	private void DetailChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
	{
		// Only these two properties feed the text part of the line. Tag changes arrive through
		// TagsChanged, and every other property is ignored.
		if (change.PropertyName is "When" or "Duration")
		{
			RebuildMeta();
		}
	}

	private void TagsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs change)
		=> RebuildMeta();

	private void RebuildMeta()
	{
		// Rebuilds from scratch: When, a dot, Duration, one chip per tag, then the "+ Tag" button
		// last. With two tags, Meta ends up with six children.
		Meta.Children.Clear();
		var detail = shown;
		if (detail is null)
		{
			return;
		}

		Meta.Children.Add(MetaText(detail.When));
		Meta.Children.Add(MetaText("·"));
		Meta.Children.Add(MetaText(detail.Duration));

		foreach (var tag in detail.Tags)
		{
			var chip = new ContentControl
			{
				Content = tag, ContentTemplate = (DataTemplate)FindResource("TagChip"),
				Focusable = false, VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 2, 0),
			};
			chip.ContextMenu = new ContextMenu();
			// Each chip's menu captures this tag and this detail, so it acts on the model that was
			// shown when the line was built.
			chip.ContextMenu.Items.Add(RecordingMenu.Item(L.T("Remove “{0}”", tag), () => detail.RemoveTag(tag), true, false));
			chip.ContextMenu.Items.Add(RecordingMenu.Item(L.T("Show Calls Tagged “{0}”", tag), () => detail.Parent.ShowCallsTagged(tag), true, false));
			Meta.Children.Add(chip);
		}

		Meta.Children.Add(AddTagButton());
	}

	private TextBlock MetaText(string text) => new()
	{
		Text = text, FontSize = 13, Foreground = Palette.Brush("Secondary"),
		VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4),
	};

	// "+ Tag" as rounded as the line's chips, but with a dashed outline.
	private Button AddTagButton()
	{
		// A corner radius of 11 on the 22-high grid gives the outline fully round ends.
		var oval = new Rectangle { RadiusX = 11, RadiusY = 11, Stroke = Palette.Brush("Tertiary"), StrokeThickness = 1, StrokeDashArray = [3, 2], Opacity = 0.5 };
		var label = new TextBlock
		{
			Text = L.T("+ Tag"), FontSize = 12, FontWeight = FontWeights.SemiBold,
			Foreground = Palette.Brush("Secondary"), Margin = new Thickness(8, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		var content = new Grid { Height = 22 };
		content.Children.Add(oval);
		content.Children.Add(label);

		var add = new Button
		{
			Style = (Style)FindResource("LinkButton"), Content = content,
			Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center,
			ToolTip = L.T("Add tag"),
		};
		// The button itself anchors the popup below it.
		add.Click += (_, _) => OfferTags(add);
		return add;
	}

	/// <summary>What has been and may be tagged, with a new tag typed or picked.</summary>
	private void OfferTags(UIElement target)
	{
		var detail = Detail!;
		// AddingTag stays true while the popup is open. The popup's Closed handler resets it,
		// however the popup ends.
		detail.AddingTag = true;

		var field = Field(L.T("New or existing tag"));
		var suggestions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };

		// Recreates the suggestion chips from TagSuggestions on each call, and collapses the panel
		// when there are none so its top margin leaves no gap.
		void Refresh()
		{
			suggestions.Children.Clear();
			foreach (var tag in detail.TagSuggestions)
			{
				var pick = new Button
				{
					Style = (Style)FindResource("LinkButton"), Content = tag,
					ContentTemplate = (DataTemplate)FindResource("TagChip"),
				};
				pick.Click += (_, _) => ChooseTag(tag);
				suggestions.Children.Add(pick);
			}
			suggestions.Visibility = suggestions.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		void ChooseTag(string tag)
		{
			detail.AddTag(tag);
			ClosePopup();
		}

		// NewTag is updated before Refresh reads TagSuggestions, so the suggestions are read after
		// the model has seen the typed text.
		field.TextChanged += (_, _) => { detail.NewTag = field.Text; Refresh(); };
		// Enter passes whatever is typed straight to AddTag, with no check here.
		field.KeyDown += (_, key) => { if (key.Key == Key.Enter) ChooseTag(field.Text); };
		Refresh();

		var panel = new StackPanel { Width = 236 };
		panel.Children.Add(field);
		panel.Children.Add(suggestions);
		OpenPopup(target, panel, field);
	}

	/// <summary>Names a numbered voice from the menu.</summary>
	private void NameSpeaker(object sender, RoutedEventArgs e)
	{
		// Only rows with a non-null SpeakerNumber open the form. Any other sender or row does
		// nothing.
		if (sender is not FrameworkElement { DataContext: SegmentRowModel { SpeakerNumber: { } number } row })
		{
			return;
		}

		var detail = Detail!;
		// The number is zero-based, so speaker 0 is prompted as "Speaker 1". The prompt becomes
		// only a tooltip, so the accessible name is set separately.
		var field = Field(L.T("Speaker {0}", number + 1));
		AutomationProperties.SetName(field, L.T("Speaker’s name"));
		field.Text = row.SpeakerName;
		field.KeyDown += (_, key) => { if (key.Key == Key.Enter) Save(); };

		void Save()
		{
			detail.SetSpeakerName(number, field.Text);
			ClosePopup();
		}

		var panel = new StackPanel { Width = 252 };
		panel.Children.Add(new TextBlock
		{
			Text = L.T("Who is speaking?"), FontSize = 13,
			FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
		});
		panel.Children.Add(field);
		panel.Children.Add(new TextBlock
		{
			Text = L.T("The name replaces the label wherever this person speaks in this call."),
			FontSize = 12, Foreground = Palette.Brush("Secondary"),
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10),
		});
		panel.Children.Add(Buttons(L.T("Save"), Save));
		// Falls back to this view as the anchor when the sender is not a UIElement.
		OpenPopup(sender as UIElement ?? this, panel, field);
	}

	/// <summary>Edits the one computed occurrence worth calendaring.</summary>
	private void EditAgreement(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { DataContext: AgreementRowModel row })
		{
			return;
		}

		var detail = Detail!;
		var agreement = row.Agreement;
		var settings = ((RecorderApplication)Application.Current).Settings;
		// None is left out, so a dropdown index maps directly to an entry of destinations.
		var destinations = CalendarDestinationExtensions.AllCases.Where(destination => destination != CalendarDestination.None).ToList();
		var remembered = CalendarDestinationExtensions.FromRawValue(settings.GetString(CalendarDestinationExtensions.StorageKey));
		// The agreement's start as wall-clock time in the local calendar.
		var start = agreement.Start is { } at ? LocalCalendar.Current.WallClock(at) : DateTime.Now;

		var destination = new ComboBox
		{
			ItemsSource = destinations.Select(WindowsTitle).ToList(),
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		// With no remembered value, ThisMac is preselected. A value missing from the list gives
		// IndexOf −1, which Math.Max turns into the first entry.
		destination.SelectedIndex = Math.Max(0, destinations.IndexOf(remembered ?? CalendarDestination.ThisMac));
		var title = Field(L.T("Title"));
		title.Text = agreement.Title;
		var date = new DatePicker { SelectedDate = start.Date, HorizontalAlignment = HorizontalAlignment.Stretch };
		// "09:00" is only the tooltip. An all-day agreement also starts with 09:00 in the box,
		// since it has no time of its own.
		var time = Field("09:00");
		time.Text = agreement.IsAllDay ? "09:00" : start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		var allDay = new CheckBox { Content = L.T("All day"), IsChecked = agreement.IsAllDay };
		var wanted = agreement.DurationMinutes ?? Agreement.DefaultMinutes;
		// Picks the nearest offered length. A wanted 50 is 5 away from 45, so 45 is picked. A
		// wanted 75 ties 60 and 90 at 15, and MinBy keeps the first, so 60.
		var duration = new ComboBox
		{
			ItemsSource = Durations.Select(minutes => Recording.MinutesText(minutes * 60.0)).ToList(),
			SelectedIndex = Array.IndexOf(Durations, Durations.MinBy(minutes => Math.Abs(minutes - wanted))),
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		var explanation = new TextBlock
		{
			FontSize = 11, Foreground = Palette.Brush("Tertiary"),
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10),
		};
		var timeRow = Labelled(L.T("Time"), time);
		var durationRow = Labelled(L.T("Duration"), duration);

		// Hides the time and duration rows for all-day events and shows the selected destination's
		// explanation. It is called once below so the form starts consistent.
		void Adapt()
		{
			var timed = !(allDay.IsChecked ?? false);
			timeRow.Visibility = durationRow.Visibility = timed ? Visibility.Visible : Visibility.Collapsed;
			explanation.Text = WindowsExplanation(destinations[Math.Max(0, destination.SelectedIndex)]);
		}

		allDay.Click += (_, _) => Adapt();
		destination.SelectionChanged += (_, _) => Adapt();
		Adapt();

		void Save()
		{
			var value = title.Text.Trim();
			// A blank or whitespace-only title makes Save do nothing and leaves the popup open.
			if (value.Length == 0)
			{
				return;
			}

			var day = date.SelectedDate ?? start.Date;
			var timed = !(allDay.IsChecked ?? false);
			// Time text that cannot be parsed falls back to 540 minutes, which is 09:00. For
			// all-day events the 0 is never used.
			var minutes = timed ? Agreement.MinutesIntoDay(time.Text) ?? 540 : 0;
			var chosen = destinations[Math.Max(0, destination.SelectedIndex)];
			// The destination is stored before adding, so the next form preselects it.
			settings.Set(CalendarDestinationExtensions.StorageKey, chosen.RawValue());
			// The with expression copies the agreement and replaces only these four members. An
			// all-day event clears Time and DurationMinutes, and Day is always written as
			// yyyy-MM-dd in the invariant culture.
			detail.AddToCalendar(agreement with
			{
				Title = value,
				Day = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
				Time = timed ? Agreement.TimeOf(minutes) : null,
				DurationMinutes = timed ? Durations[Math.Max(0, duration.SelectedIndex)] : null,
			}, chosen);
			ClosePopup();
		}

		var panel = new StackPanel { Width = 328 };
		panel.Children.Add(new TextBlock { Text = L.T("Add to Calendar"), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
		panel.Children.Add(Labelled(L.T("Add to"), destination));
		panel.Children.Add(Labelled(L.T("Title"), title));
		panel.Children.Add(Labelled(L.T("Date"), date));
		panel.Children.Add(timeRow);
		panel.Children.Add(Labelled("", allDay));
		panel.Children.Add(durationRow);
		panel.Children.Add(explanation);
		panel.Children.Add(Buttons(L.T("Add"), Save));
		OpenPopup(sender as UIElement ?? this, panel, title);
	}

	private static string WindowsTitle(CalendarDestination destination) => destination.Title();

	/// <summary>
	/// OtherApp gets its own sentence here, and every other destination uses its own Explanation.
	/// </summary>
	private static string WindowsExplanation(CalendarDestination destination)
		=> destination == CalendarDestination.OtherApp
			? L.T("Opens the event in the app your computer uses for calendar files.")
			: destination.Explanation();

	/// <summary>
	/// The caption is docked left at width 76, and the control, added last, fills the rest of the
	/// row.
	/// </summary>
	private static FrameworkElement Labelled(string label, FrameworkElement control)
	{
		var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
		var caption = new TextBlock { Text = label, Width = 76, VerticalAlignment = VerticalAlignment.Center, Foreground = Palette.Brush("Secondary") };
		DockPanel.SetDock(caption, Dock.Left);
		row.Children.Add(caption);
		row.Children.Add(control);
		return row;
	}

	/// <summary>
	/// The prompt is shown only as a tooltip. No placeholder text is set.
	/// </summary>
	private TextBox Field(string prompt) => new()
	{
		Style = (Style)FindResource("Field"), ToolTip = prompt,
		HorizontalAlignment = HorizontalAlignment.Stretch,
	};

	private FrameworkElement Buttons(string confirm, Action run)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		var cancel = new Button { Style = (Style)FindResource("SoftButton"), Content = L.T("Cancel"), Margin = new Thickness(0, 0, 8, 0) };
		cancel.Click += (_, _) => ClosePopup();
		var accept = new Button { Style = (Style)FindResource("AccentButton"), Content = confirm, Height = 30, Padding = new Thickness(16, 0, 16, 0), FontSize = 13 };
		// Accept only runs the callback, so closing is left to it. Save in the calendar form, for
		// example, keeps the popup open on a blank title.
		accept.Click += (_, _) => run();
		row.Children.Add(cancel);
		row.Children.Add(accept);
		return row;
	}

	// A card with a shadow below its target, ink-coloured text.
	private void OpenPopup(UIElement target, FrameworkElement content, UIElement focus)
	{
		// Closing any earlier popup first keeps the single open slot.
		ClosePopup();
		var card = new Border
		{
			Style = (Style)FindResource("Card"), Padding = new Thickness(14), Margin = new Thickness(8),
			Child = content, Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black },
		};
		// Set on the card, so text inside it inherits the ink colour.
		TextElement.SetForeground(card, Palette.Brush("Ink"));

		var popup = new Popup
		{
			PlacementTarget = target, Placement = PlacementMode.Bottom,
			StaysOpen = false, AllowsTransparency = true, Child = card,
		};
		// Because StaysOpen is false, clicking elsewhere also closes the popup. The check keeps a
		// late Closed from an older popup from clearing the newer one. AddingTag is reset on every
		// close, including the speaker and calendar forms.
		popup.Closed += (_, _) =>
		{
			if (open == popup)
			{
				open = null;
			}

			if (shown is not null)
			{
				shown.AddingTag = false;
			}
		};
		open = popup;
		popup.IsOpen = true;
		// Focus is queued on the dispatcher so it runs after the popup has been opened, rather
		// than during IsOpen.
		Dispatcher.BeginInvoke(() => focus.Focus());
	}

	private void ClosePopup()
	{
		if (open is { } popup)
		{
			popup.IsOpen = false;
		}

		// Cleared even when nothing was open, so the slot is empty after any call.
		open = null;
	}

	private void ScrollTo(int index, bool center)
	{
		// Indexes outside the segment list are ignored rather than thrown on.
		if (shown is not null && index >= 0 && index < shown.Segments.Count)
		{
			Transcript.ScrollIntoView(shown.Segments[index]);
		}
	}

	private void RunOffer(object sender, RoutedEventArgs e) => Detail!.RunOffer();

	// The call's verbs, one click away.
	private void ShowMore(object sender, RoutedEventArgs e)
		=> OpenBelow(More, RecordingMenu.Build(Detail!.Parent, Detail.Recording));

	private void OpenBelow(Button button, ContextMenu menu)
	{
		// The font is copied onto the menu, since a context menu sits in its own popup outside
		// this view's tree.
		menu.FontFamily = FontFamily;
		menu.PlacementTarget = button;
		menu.Placement = PlacementMode.Bottom;
		menu.IsOpen = true;
	}

	private void Reveal(object sender, RoutedEventArgs e) => Detail!.Parent.Reveal(Detail.Recording);

	// The title saving itself: Enter and leaving both end its change.
	private void TitleKeyDown(object sender, KeyEventArgs e)
	{
		// Other keys pass through untouched.
		if (e.Key != Key.Enter)
		{
			return;
		}

		Detail!.Save();
		// Clearing keyboard focus takes the caret out of the title box after saving.
		Keyboard.ClearFocus();
	}

	/// <summary>
	/// Unlike the other handlers, this one tolerates a missing or foreign DataContext.
	/// </summary>
	private void SaveNow(object sender, RoutedEventArgs e) => (DataContext as CallDetailViewModel)?.Save();

	private void Redo(object sender, RoutedEventArgs e) => Detail!.Redo();

	private void CopyDecisions(object sender, RoutedEventArgs e) => Detail!.CopyDecisions();

	private void CopyActions(object sender, RoutedEventArgs e) => Detail!.CopyActions();

	private void ShowSendMenu(object sender, RoutedEventArgs e)
		=> OpenBelow((Button)sender, ((Button)sender).ContextMenu!);

	private void ShareActions(object sender, RoutedEventArgs e)
	{
		// The share sheet needs an owning window, so nothing happens while the view is not hosted
		// in one.
		var window = Window.GetWindow(this);
		if (window is not null)
		{
			ShareSheet.Show(window, Detail!.ShareTitle, Detail.ActionsList);
		}
	}

	// An item's own line, from any of its lists' rows.
	private void PlayFromRow(object sender, RoutedEventArgs e)
	{
		// Tries a decision row first, then an action row. Any other row, or an item without
		// AtSeconds, leaves seconds null, and nothing plays.
		var seconds = (((FrameworkElement)sender).DataContext as DecisionRowModel)?.AtSeconds
			?? (((FrameworkElement)sender).DataContext as ActionRowModel)?.AtSeconds;
		if (seconds is double at)
		{
			Detail!.Play(at);
		}
	}

	private void ToggleAction(object sender, RoutedEventArgs e)
	{
		if (((FrameworkElement)sender).DataContext is ActionRowModel row)
		{
			Detail!.SetActionDone(row);
		}
	}

	private void DismissAgreement(object sender, RoutedEventArgs e)
	{
		if (((FrameworkElement)sender).DataContext is AgreementRowModel row)
		{
			Detail!.Dismiss(row);
		}
	}

	// Where the matching sentence was said, in this call.
	private void PlayAgreement(object sender, RoutedEventArgs e)
	{
		// Agreements without AtSeconds do nothing.
		if (((FrameworkElement)sender).DataContext is AgreementRowModel { Agreement.AtSeconds: { } at })
		{
			Detail!.Play(at);
		}
	}

	private void PreviousMatch(object sender, RoutedEventArgs e) => Detail!.Step(-1);

	private void NextMatch(object sender, RoutedEventArgs e) => Detail!.Step(1);

	private void ClearQuery(object sender, RoutedEventArgs e) => Detail!.Query = "";

	public void FocusTranscriptSearch()
	{
		// The search box lives on the transcript tab.
		Detail!.Parent.DetailTab = DetailTab.Transcript;
		// After the tab switch, focusing and selecting all means typing replaces the current
		// query.
		TranscriptSearchBox.Focus();
		TranscriptSearchBox.SelectAll();
	}

	private void QueryKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			// Shift+Enter steps to the previous match and plain Enter to the next. Escape clears
			// the query.
			Detail!.Step(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
		}
		else if (e.Key == Key.Escape)
		{
			Detail!.Query = "";
		}
	}

	// Scrolling yourself overrides the following until Follow restores it.
	private void TranscriptScrolled(object sender, MouseWheelEventArgs e) => Detail!.UserScrolled();

	private void SegmentClicked(object sender, MouseButtonEventArgs e)
	{
		// Only a double click plays from the segment's start. A single click passes through.
		if (e.ClickCount == 2 && ((FrameworkElement)sender).DataContext is SegmentRowModel row)
		{
			Detail!.Play(row.StartTime);
		}
	}

	private void PlayFromSegment(object sender, RoutedEventArgs e)
	{
		if (((FrameworkElement)sender).DataContext is SegmentRowModel row)
		{
			Detail!.Play(row.StartTime);
		}
	}

	private void Follow(object sender, RoutedEventArgs e) => Detail!.Follow();
}

/*
 * Builds a grid dashboard of race widgets from the active profile held by a WidgetManage instance.
 * WidgetPaint clears the grid and rebuilds it. It records each occupied cell in widgetPositions,
 * which PrintEmpty then reads to put placeholder slots with a picker into free cells while
 * editing. Choosing a picker entry stores a new element through AddNewWidget. Remove and update
 * requests arrive as MessagingCenter messages, and profile changes come through the public async
 * methods; every path ends in a repaint. Initialize has to supply the race data first, because
 * every widget built is given it.
 */
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.ViewModels;
using SyneDex.Entities;
using System.Diagnostics.CodeAnalysis;

namespace Evvilio.Views.Widgets;

public partial class WidgetMaster : ContentView
{
	/// <summary>
	/// Handed to every widget WidgetPaint creates; it stays null until Initialize runs.
	/// </summary>
	private Race RaceData;

	private SyneDex.Entities.WidgetManage widgetManage = new SyneDex.Entities.WidgetManage();

	/// <summary>
	/// Read by WidgetPaint so that rebuilt widgets reopen in edit mode and placeholders are drawn
	/// again after each repaint.
	/// </summary>
	public bool IsEditing = false;

	/// <summary>
	/// Holds an entry for each placed widget, one marker per covered cell of widgets taller than
	/// one row, and one per placeholder. PrintEmpty and AddNewWidget look cells up here, so the
	/// list must be cleared and refilled together with the grid children.
	/// </summary>
	private List<WidgetPosition> widgetPositions = new List<WidgetPosition>();

	public WidgetMaster()
	{
		InitializeComponent();

		// Both handlers swallow exceptions, so a failing removal or update ends silently instead
		// of reaching the sender.
		MessagingCenter.Subscribe<SyneDex.Entities.WidgetElement>(this, "DELETE_WIDGET", (sender) =>
		{
			try
			{
				RemoveWidget(sender.ID);
			}
			catch (Exception)
			{
			}
		});

		MessagingCenter.Subscribe<SyneDex.Entities.WidgetElement>(this, "UPDATE_WIDGET", (sender) =>
		{
			try
			{
				UpdateWidget(sender);
			}
			catch (Exception)
			{
			}
		});


	}

	public void Initialize(Race raceData)
	{
		this.RaceData = raceData;
		WidgetPaint();
	}

	public async Task AddProfile(string Name)
	{

		await widgetManage.AddNewProfile(Name);

		await widgetManage.RefreshList();

		WidgetPaint();
	}

	public async Task DeleteProfile(long ID)
	{
		await widgetManage.DeleteProfile(ID);

		// If the deleted profile was the active one, the profile with ID 1 becomes active before
		// the list is refreshed.
		if (widgetManage.GetActive().ID == ID)
		{
			await widgetManage.SetActive(1);
		}

		await widgetManage.RefreshList();

		WidgetPaint();
	}

	public void Edit()
	{
		IsEditing = true;

		SetWidgetsEditing(true);

		// Existing widgets switch to edit mode in place, and placeholders are added on top of the
		// current layout without a repaint.
		PrintEmpty();
	}

	public void EditClose()
	{
		IsEditing = false;

		SetWidgetsEditing(false);

		// The repaint runs with IsEditing already false, so the placeholder frames are dropped.
		WidgetPaint();
	}

	private void SetWidgetsEditing(bool editing)
	{

		foreach (WidgetPosition wp in widgetPositions)
		{
			if (wp.Widget != null)
			{
				if (editing)
				{
					wp.Widget.OpenEdit();
				}
				else
				{
					wp.Widget.CloseEdit();
				}
			}
		}
	}

	public async Task SetProfileActive(long ID)
	{
		await widgetManage.SetActive(ID);
		await widgetManage.RefreshList();
		WidgetPaint();
	}

	public List<Widget> GetProfiles()
	{
		return widgetManage.GetList();
	}

	private void WidgetPaint()
	{
		// The rebuild runs on the main thread because it changes grid children. The returned task
		// is not awaited, so callers return before painting finishes.
		Microsoft.Maui.Controls.Device.InvokeOnMainThreadAsync(() =>
		{
			widgetPositions.Clear();
			GridWidgets.Children.Clear();

			List<Widget> widgets = widgetManage.GetList();

			if (widgets.Count() > 0)
			{
				// Only the first profile flagged Active is drawn; if there is none, the grid stays
				// empty apart from any placeholders.
				IEnumerable<Widget> widgetActives = widgets.Where(d => d.Active == true);

				if (widgetActives.Count() > 0)
				{
					Widget widget = widgetActives.First();

					if (widget.Elements != null)
					{
						foreach (WidgetElement widgetElemnt in widget.Elements)
						{
							ContentView newWidget = new ContentView();

							switch (widgetElemnt.Type)
							{
								case WidgetType.DriverTime:
									DriverLapsWidget driverLaps = new DriverLapsWidget();
									driverLaps.Initialize(RaceData, widgetElemnt.ID, widgetElemnt.Player);
									newWidget = driverLaps;
									break;
								case WidgetType.Weather:
									WeatherWidget weather = new WeatherWidget();
									weather.Initialize(RaceData, widgetElemnt.ID);
									newWidget = weather;
									break;
								case WidgetType.CurrentLap:
									CurrentLapWidget currentLap = new CurrentLapWidget();
									currentLap.Initialize(RaceData, widgetElemnt.ID);
									newWidget = currentLap;
									break;
								case WidgetType.CurrentTime:
									CurrentTimeWidget currentTime = new CurrentTimeWidget();
									currentTime.Initialize(RaceData, widgetElemnt.ID);
									newWidget = currentTime;
									break;
								case WidgetType.BestTrackTime:
									BestLapTrackWidget bestTrackTime = new BestLapTrackWidget();
									bestTrackTime.Initialize(RaceData, widgetElemnt.ID);
									newWidget = bestTrackTime;
									break;
								case WidgetType.BestLap:
									BestLapWidget bestLapTime = new BestLapWidget();
									bestLapTime.Initialize(RaceData, widgetElemnt.ID);
									newWidget = bestLapTime;
									break;
							}

							if (IsEditing)
							{
								((IWidget)newWidget).OpenEdit();
							}

							Grid.SetRow(newWidget, widgetElemnt.Row);
							Grid.SetColumn(newWidget, widgetElemnt.Column);
							Grid.SetRowSpan(newWidget, widgetElemnt.RowSpan);
							Grid.SetColumnSpan(newWidget, widgetElemnt.ColumnSpan);

							// This is the anchor entry, the one that carries the widget and its
							// type for Update, Clear and SetWidgetsEditing.
							widgetPositions.Add(new WidgetPosition() { Row = widgetElemnt.Row, Column = widgetElemnt.Column, RowSpan = widgetElemnt.RowSpan, ColumnSpan = widgetElemnt.ColumnSpan, Widget = (IWidget)newWidget, Type = widgetElemnt.Type });

							// For tall widgets, each covered cell gets a marker with no widget.
							// For example, Row 0, Column 0, RowSpan 3 and ColumnSpan 2 add six
							// markers for rows 0 to 2 and columns 0 to 1, so PrintEmpty treats
							// rows 1 and 2 of that column as taken.
							if (widgetElemnt.RowSpan > 1)
							{
								int limitColumn = widgetElemnt.Column + widgetElemnt.ColumnSpan;
								int limitRow = widgetElemnt.Row + widgetElemnt.RowSpan;

								for (int x = widgetElemnt.Column; x < limitColumn; x++)
								{
									for (int y = widgetElemnt.Row; y < limitRow; y++)
									{
										widgetPositions.Add(new WidgetPosition() { Row = y, Column = x, RowSpan = 0, ColumnSpan = 0 });
									}
								}
							}


							GridWidgets.Children.Add(newWidget);
						}
					}
				}

			}

			// Placeholders are added after the widgets so they are checked against the freshly
			// rebuilt positions.
			if (IsEditing)
			{
				PrintEmpty();
			}

		});
	}

	private void PrintEmpty()
	{
		Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
		{
			// The outer loop runs over rows 0 to 2 and the inner one over columns 0, 2 and 4,
			// giving nine slots two columns wide. A slot gets a placeholder only when no entry has
			// exactly that row and column.
			for (int x = 0; x < 3; x++)
			{
				for (int y = 0; y < 6; y += 2)
				{
					if (widgetPositions.Where(d => d.Row == x && d.Column == y).Count() == 0)
					{


						var frame = new Frame();
						frame.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#27282f");
						frame.BorderColor = Microsoft.Maui.Graphics.Color.FromHex("#27282f");
						frame.Padding = new Thickness(0);
						frame.Margin = new Thickness(0, 2);
						frame.CornerRadius = 0;


						Border container = new Border();
						container.StrokeThickness = 1;
						container.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#27282f");
						container.Padding = 4;
						container.StrokeDashArray = new DoubleCollection() { 3, 4 };


						var stk = new StackLayout();
						stk.Orientation = StackOrientation.Vertical;
						stk.HorizontalOptions = LayoutOptions.FillAndExpand;
						stk.VerticalOptions = LayoutOptions.Fill;
						stk.BackgroundColor = Colors.Transparent;


						var label = new Label();
						label.HorizontalOptions = LayoutOptions.Center;
						label.VerticalOptions = LayoutOptions.Center;
						label.VerticalTextAlignment = TextAlignment.Center;
						label.Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["BigTitleStyle"];
						label.FontFamily = "BoldFont";
						label.TextColor = Colors.White;
						label.Text = ResourceManagerHelper.GetTranslation("WidgetsPage_3", false);

						Microsoft.Maui.Controls.Picker newPicker = new Microsoft.Maui.Controls.Picker();

						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_21", false));
						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_4", false));
						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_5", false));
						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_6", false));
						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_9", false));
						newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_10", false));
						newPicker.SelectedIndex = 0;



						// The extra entry, index 6 in AddNewWidget and so a three-row widget, is
						// offered only in row 0 and only when that column has no entry in rows 1
						// or 2, so the tall widget has room below.
						if (x <= 0 && widgetPositions.Where(d => d.Column == y && d.Row > 0 && d.Row < 3).Count() == 0)
						{
							newPicker.Items.Add(ResourceManagerHelper.GetTranslation("WidgetsPage_7", false));
						}

						newPicker.TextColor = Colors.Black;
						newPicker.WidthRequest = 100;
						newPicker.HeightRequest = 40;
						newPicker.HorizontalOptions = LayoutOptions.CenterAndExpand;
						newPicker.VerticalOptions = LayoutOptions.Center;
						newPicker.BackgroundColor = Colors.White;
						if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
						{
							newPicker.TextColor = Microsoft.Maui.Graphics.Color.FromHex("#FFFFFF");
						}
						else
						{
							newPicker.TextColor = Microsoft.Maui.Graphics.Color.FromHex("#000000");
						}

						// Every selection change calls AddNewWidget; index 0, the preselected
						// first item, is ignored there.
						newPicker.SelectedIndexChanged += (sender, e) =>
						{
							AddNewWidget(newPicker);
						};
						stk.Children.Add(label);
						stk.Children.Add(newPicker);



						container.Content = stk;

						frame.Content = container;

						Grid.SetRow(frame, x);
						Grid.SetColumn(frame, y);
						Grid.SetRowSpan(frame, 1);
						Grid.SetColumnSpan(frame, 2);

						// Storing the picker lets AddNewWidget find the slot that picker belongs
						// to.
						widgetPositions.Add(new WidgetPosition() { Row = x, Column = y, RowSpan = 1, ColumnSpan = 2, ClearZonePicker = newPicker });

						GridWidgets.Children.Add(frame);
					}
				}
			}
		});

	}

	private void AddNewWidget(Microsoft.Maui.Controls.Picker pickerSelected)
	{


		// Index 0 is the default entry, so nothing is added.
		if (pickerSelected.SelectedIndex == 0) return;

		IEnumerable<WidgetPosition> pos = widgetPositions.Where(d => d.ClearZonePicker == pickerSelected);

		if (pos.Count() <= 0) return;

		WidgetPosition widgetPosition = pos.First();

		WidgetType widgetType = WidgetType.DriverTime;
		int rowSpan = 1;
		int columnSpan = 2;


		// Indexes follow the order of the picker items. Index 6 exists only when the extra item
		// was added, and it gives a driver-time widget three rows tall and two columns wide.
		switch (pickerSelected.SelectedIndex)
		{
			case 1:
				widgetType = WidgetType.Weather;
				break;
			case 2:
				widgetType = WidgetType.CurrentLap;
				break;
			case 3:
				widgetType = WidgetType.CurrentTime;
				break;
			case 4:
				widgetType = WidgetType.BestTrackTime;
				break;
			case 5: // MEJOR VUELTA CARRERA
				widgetType = WidgetType.BestLap;
				break;
			case 6:
				widgetType = WidgetType.DriverTime;
				rowSpan = 3;
				columnSpan = 2;
				break;
		}

		// Reading Result blocks the calling thread until the store finishes, so the repaint reads
		// the updated list.
		bool result = Task.Run(() => widgetManage.AddWidget(widgetPosition.Row, widgetPosition.Column, rowSpan, columnSpan, widgetType)).Result;

		WidgetPaint();

	}

	private void UpdateWidget(WidgetElement widgetElement)
	{
		bool result = Task.Run(() => widgetManage.UpdateWidget(widgetElement)).Result;

		WidgetPaint();
	}

	private void RemoveWidget(string ID)
	{
		// If the active profile has no element with this ID, the method returns without a repaint.
		IEnumerable<WidgetElement> wl = widgetManage.GetActive().Elements.Where(d => d.ID == ID);

		if (wl.Count() <= 0) return;


		WidgetElement widgetElement = wl.First();

		bool result = Task.Run(() => widgetManage.RemoveWidget(ID)).Result;

		WidgetPaint();
	}

	/// <summary>
	/// Marker and placeholder entries have no widget, so the null check skips them even when their
	/// default Type matches.
	/// </summary>
	public void Update(WidgetType type)
	{
		IEnumerable<WidgetPosition> widetList = widgetPositions.Where(d => d.Type == type);

		foreach (WidgetPosition wp in widetList)
		{
			if (wp.Widget != null)
			{
				wp.Widget.Update();
			}
		}
	}

	/// <summary>
	/// Clear is passed on to each placed widget, while the grid layout and positions are left as
	/// they are.
	/// </summary>
	public void Clear()
	{
		foreach (WidgetPosition wp in widgetPositions)
		{
			if (wp.Widget != null)
			{
				wp.Widget.Clear();
			}
		}
	}
}

/// <summary>
/// An entry with Widget set is a placed widget, one with ClearZonePicker set is an empty slot, and
/// one with neither marks a cell covered by a tall widget.
/// </summary>
public class WidgetPosition
{
	public int Row { get; set; }
	public int Column { get; set; }
	public int RowSpan { get; set; }
	public int ColumnSpan { get; set; }

	public Microsoft.Maui.Controls.Picker ClearZonePicker { get; set; }

	public IWidget Widget { get; set; }

	public WidgetType Type { get; set; }
}

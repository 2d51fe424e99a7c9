/*
 * Keeps an in-memory list of widget profiles read through WidgetController, and parses each
 * profile's elements from its JSON Data. The constructor loads the list. AddWidget, UpdateWidget
 * and RemoveWidget change the active profile's elements, write the whole element list back as JSON
 * and reload. AddNewProfile, DeleteProfile and SetActive only write to the database, so
 * RefreshList must run before GetList or GetActive show their effects.
 */
using Newtonsoft.Json;
using Evvilio.Models;
using Evvilio.Models.Database;

namespace SyneDex.Entities
{
    public class WidgetManage
    {
        /// <summary>
        /// GetList hands out this same instance, and every reload clears it and refills it with new
        /// Widget objects.
        /// </summary>
        private List<Widget> widgets = new List<Widget>();

        public WidgetManage()
        {
            // Blocks on the async load, so the constructor waits for the database read; the load
            // runs off the caller's thread, so a caller on the main thread does not wait on itself.
            var result = Task.Run(QueryDB).Result;
        }

        private async Task<bool> QueryDB()
        {
            widgets.Clear();
            var widgetController = new WidgetController();
            var result = await widgetController.GetList();
            foreach (var item in result)
            {
                var widget = new Widget();
                widget.ID = item.ID;
                widget.Name = item.Name;
                widget.Active = item.Active;
                // Null Data leaves Elements null; AddWidget creates the list when needed, but
                // UpdateWidget and RemoveWidget need a profile that already has elements.
                if (item.Data != null)
                    widget.Elements = JsonConvert.DeserializeObject<List<WidgetElement>>(item.Data);
                widgets.Add(widget);
            }
            return true;
        }

        public async Task RefreshList()
        {
            await QueryDB();
        }

        public async Task<bool> AddNewProfile(string Name)
        {
            var widgetController = new WidgetController();
            await widgetController.Insert(new WidgetProfileDB() { Active = false, Name = Name });

            return true;
        }

        public async Task<bool> DeleteProfile(long ID)
        {
            var widgetController = new WidgetController();
            await widgetController.Delete(ID);

            return true;
        }

        public async Task<bool> AddWidget(int x, int y, int rowSpan, int columnSpan, WidgetType type)
        {
            // First throws when no cached profile is active, so an active profile must be loaded
            // before any element edit.
            var activeProfile = widgets.Where(d => d.Active).First();
            var widgetController = new WidgetController();
            var profile = await widgetController.Get(activeProfile.ID);

            WidgetElement widgetElement = new WidgetElement();
            // x becomes Row and y becomes Column: AddWidget(2, 5, 1, 2, type) places an element at
            // row 2, column 5, one row high and two columns wide.
            widgetElement.Row = x;
            widgetElement.Column = y;
            widgetElement.RowSpan = rowSpan;
            widgetElement.ColumnSpan = columnSpan;
            widgetElement.Type = type;

            if (activeProfile.Elements == null)
                activeProfile.Elements = new List<WidgetElement>();

            // UpdateWidget and RemoveWidget later find the element by this GUID string.
            widgetElement.ID = Guid.NewGuid().ToString();
            activeProfile.Elements.Add(widgetElement);

            // The stored Data is replaced by the full serialized element list, not merged with it.
            profile.Data = JsonConvert.SerializeObject(activeProfile.Elements);

            await widgetController.Update(profile);

            await QueryDB();
            return true;
        }

        public async Task<bool> UpdateWidget(WidgetElement widgetElement)
        {
            var activeProfile = widgets.Where(d => d.Active).First();
            var widgetController = new WidgetController();
            var profile = await widgetController.Get(activeProfile.ID);
            // Only Player is copied from the argument and its other fields are ignored; an ID with
            // no match makes First throw.
            activeProfile.Elements.Where(d => d.ID == widgetElement.ID).First().Player = widgetElement.Player;
            profile.Data = JsonConvert.SerializeObject(activeProfile.Elements);
            await widgetController.Update(profile);
            await QueryDB();
            return true;
        }

        public async Task<bool> RemoveWidget(string ID)
        {
            var activeProfile = widgets.Where(d => d.Active).First();
            var widgetController = new WidgetController();
            var profile = await widgetController.Get(activeProfile.ID);
            activeProfile.Elements.Remove(activeProfile.Elements.Where(d => d.ID == ID).First());

            profile.Data = JsonConvert.SerializeObject(activeProfile.Elements);

            await widgetController.Update(profile);

            await QueryDB();
            return true;
        }

        public List<Widget> GetList()
        {
            return widgets;
        }

        /// <summary>
        /// The cached list is not reloaded, so GetActive keeps returning the earlier profile until
        /// RefreshList runs.
        /// </summary>
        public async Task SetActive(long ID)
        {
            var widgetController = new WidgetController();
            WidgetProfileDB widgetProfileDB = await widgetController.Get(ID);
            widgetProfileDB.Active = true;
            await widgetController.SetActive(widgetProfileDB, true);
        }

        /// <summary>
        /// Returns null when no profile is active; when several are active, the first in load order
        /// is returned.
        /// </summary>
        public Widget GetActive()
        {
            var active = widgets.Where(d => d.Active);
            if (active.Count() > 0)
                return active.First();
            else
                return null;
        }
    }
}

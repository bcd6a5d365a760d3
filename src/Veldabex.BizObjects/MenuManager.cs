using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>the menu entries of a mandator and the rooms they open, from its settings Menu.&lt;id&gt;.Room</summary>
    [ComVisible(true)]
    public class MenuManager
    {
        private readonly Func<string, string> _setting;

        public MenuManager(Func<string, string> setting)
        {
            _setting = setting;
        }

        /// <returns>the menu entry, null when the mandator has none with the id</returns>
        public MenuEntry this[int menuId]
        {
            get
            {
                string room = _setting("Menu." + menuId + ".Room");
                return room == null ? null : new MenuEntry(menuId, string.IsNullOrEmpty(room) ? null : new Room(room));
            }
        }

        [ComVisible(true)]
        public class MenuEntry
        {
            public MenuEntry(int id, Room room)
            {
                Id = id;
                Room = room;
            }

            public int Id { get; }
            public Room Room { get; }
        }

        [ComVisible(true)]
        public class Room
        {
            public Room(string codekey)
            {
                Codekey = codekey;
            }

            public string Codekey { get; }
        }
    }
}

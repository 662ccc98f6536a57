// Stand-in for the ModMenu plug-in: it keeps the buttons and toggles that plug-ins add, so that the host can press
// one by its tab and name. A press asks the item's blocked function first and answers with its reason instead of
// acting; a toggle's press flips it.
using System;
using System.Collections.Generic;

namespace ModMenu
{
    public static class MenuApi
    {
        public class Item
        {
            public string Tab, Name;
            public Func<string> Act, Blocked;
        }

        public static readonly List<Item> Items = new();

        public static void Button(string tab, string name, Func<string> onPress, bool enabled, bool visible,
            Func<string> blocked, string description) =>
            Items.Add(new Item { Tab = tab, Name = name, Act = onPress, Blocked = blocked });

        public static void Toggle(string tab, string name, Func<bool> get, Func<bool, string> set, bool enabled,
            bool visible, Func<string> blocked, string description) =>
            Items.Add(new Item { Tab = tab, Name = name, Act = () => set(!get()), Blocked = blocked });

        public static string Press(string tab, string name)
        {
            var item = Items.Find(i => i.Tab == tab && i.Name == name);
            return item.Blocked?.Invoke() ?? item.Act();
        }
    }
}

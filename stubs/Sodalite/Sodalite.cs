// Stand-in for the Sodalite wrist-menu library (Sodalite, Sodalite.Api): sections of buttons that
// the host opens and clicks. Not the library; just enough for the plug-in to run.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sodalite
{
    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);

    public class ButtonClickEventArgs : EventArgs
    {
    }
}

namespace Sodalite.Api
{
    public static class WristMenuAPI
    {
        // Every section created, in creation order.
        public static readonly List<WristMenuSectionProxy> Sections = new List<WristMenuSectionProxy>();

        public static WristMenuSectionProxy CreateSection(string name)
        {
            WristMenuSectionProxy section = new WristMenuSectionProxy(name);
            Sections.Add(section);
            return section;
        }
    }

    public class WristMenuSectionProxy
    {
        public string Name { get; private set; }
        public List<WristMenuButton> Buttons { get; private set; }

        public WristMenuSectionProxy(string name)
        {
            Name = name;
            Buttons = new List<WristMenuButton>();
        }

        // Host side: the page is opened, so each button gets an object and its OnCreate fires.
        public void Open()
        {
            foreach (WristMenuButton button in Buttons.ToArray())
                button.RaiseCreate(new GameObject(button.Text));
        }
    }

    public class WristMenuButton
    {
        private readonly ButtonClickEvent _onClick;

        public string Text { get; set; }
        public event Action<WristMenuButton, GameObject> OnCreate;

        public WristMenuButton(string text, ButtonClickEvent onClick)
        {
            Text = text;
            _onClick = onClick;
        }

        // Host side: the player presses the button.
        public void Click()
        {
            if (_onClick != null) _onClick(this, new ButtonClickEventArgs());
        }

        internal void RaiseCreate(GameObject obj)
        {
            Action<WristMenuButton, GameObject> handler = OnCreate;
            if (handler != null) handler(this, obj);
        }
    }
}

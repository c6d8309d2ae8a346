// Stand-in for Unity's UI Text: the screen is the console, so a changed text is printed with its
// GameObject's name.
using System;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        string m_Text = "";

        public string text
        {
            get => m_Text;
            set
            {
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                Console.WriteLine("[" + name + "] " + value);
            }
        }
    }
}

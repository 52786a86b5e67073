/*
 * Holds one cheat's enabled flag, name, type and code lines, and builds a label that falls back to
 * the first code, adding "…" when more codes follow.
 */
using System;

namespace MyBoy
{
    public class Cheat
    {
        public bool Enabled { get; set; }
        public string Name;
        public string Type;
        public string[] Codes;

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(this.Name))
                    return this.Name;

                string name = this.Codes[0];
                if (this.Codes.Length > 1)
                    name += '…';
                return name;
            }
        }
    }
}

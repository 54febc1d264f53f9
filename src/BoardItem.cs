using System;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>One row of the board's list: its text, its own plate (null for the lit one) and its click.</summary>
    internal sealed class BoardItem
    {
        internal string Text;
        internal Material Plate;
        internal Action Clicked;
    }

    /// <summary>Which list the board shows.</summary>
    internal enum BoardList
    {
        Styles,
        Hulls,
        Ships,
        Destinations
    }

    /// <summary>The board's two tabs.</summary>
    internal enum BoardTab
    {
        Order,
        Ships
    }
}

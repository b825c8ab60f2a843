/*
 * Bit flags naming cell properties, combined with |; for example Value | Formula is 3.
 */
using System;

namespace Outils_Excel___Zalteno.Fonctions.Undo
{
    [Flags]
    public enum SnapshotScope
    {
        None = 0,
        Value = 1,
        Formula = 2,
        NumberFormat = 4,
        InteriorColor = 8,
        FontColor = 16
    }
}

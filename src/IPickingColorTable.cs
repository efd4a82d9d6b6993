/*
 * Maps objects to picking colors, and integer ids back to items.
 */
using System.Drawing;

namespace MeldeRix {
    public interface IPickingColorTable {
        Color GetPickingColor(object obg);
        object GetItem(int id);
    }
}

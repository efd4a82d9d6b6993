namespace MeldeRix {
    /// <summary>Specifies a machine component.</summary>
    public enum ComponentFocus { None = 0, Tool = 1, Stock = 2, CF_NONE = 0, CF_TOOL = 1, CF_STOCK = 2 }
}

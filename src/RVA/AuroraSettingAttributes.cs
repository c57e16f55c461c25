using System;

namespace RVA
{
    // ──────────────────────────────────────────────────────────────────────────
    //  GLOBAL: a setting shared by every body's settings.
    //  DEV ONLY: a setting meant for development builds.
    // ──────────────────────────────────────────────────────────────────────────
    [AttributeUsage(AttributeTargets.Field)]
    public class GlobalAttribute : Attribute { }

    /// <summary>
    /// Both are empty marker attributes, and each may only be placed on a field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DevOnlyAttribute : Attribute { }
}

namespace CYNOVIA
{
    // ==========================================================================
    /// <summary>
    /// Encapsulates a method that has no parameters and does not return a value.
    /// </summary>
    // ==========================================================================
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void Action();

    // ==========================================================================
    /// <summary>
    /// Encapsulates a method that has a single parameter and does not return a value.
    /// </summary>
    // ==========================================================================
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void Action<T1>(T1 arg1);

    // ==========================================================================
    /// <summary>
    /// Encapsulates a method that has two parameters and does not return a value.
    /// </summary>
    // ==========================================================================
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
}

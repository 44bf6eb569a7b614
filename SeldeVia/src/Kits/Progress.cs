/*
 * Callback that reports a named phase's progress as done out of total.
 */
namespace SeldeVia.Kits;

public delegate void Progress(string phase, long done, long total);

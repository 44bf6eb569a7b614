/*
 * Four values, ordered from Note (0) through Ok and Warn to Bad (3).
 */
namespace SeldeVia;

public enum Level { Note, Ok, Warn, Bad }

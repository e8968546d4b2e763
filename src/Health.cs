/*
 * Declares a five-value health rating from Good through Info.
 */
namespace ScamCheckPro;

internal enum Health { Good, Attention, Problem, Unknown, Info }

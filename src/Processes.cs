/*
 * Declares enums for an area status and license check outcomes.
 */
namespace ScamCheckPro;

internal enum AreaStatus { Unknown, Inside, Outside }

internal enum LicenseCheck { Active, Inactive, Unreachable, Unknown, WrongDevice, Full }

/*
 * Distinguishes folder paths from file paths using the explicit values 0 and 1.
 */
namespace service.Enums;

public enum GTPathType
{
    Folder = 0,
    File   = 1
}

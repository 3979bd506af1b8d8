/*
 * Lists the two languages, German and English, the interface can use.
 */
namespace Timeserver.App;

internal enum UiLanguage
{
    German,
    English
}

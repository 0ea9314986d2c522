/*
 * Names the two modes a site editor can open in.
 */
namespace RalteLio.Desktop;

internal enum SiteEditorMode { QuickConnect, SiteManager }

/*
 * Holds the optional global upload and download policy layers used by the site editor.
 */
using System.Windows;using System.Windows.Controls;using RalteLio.Core;using RalteLio.Persistence;using RalteLio.Protocols;using RalteLio.Transfers;
namespace RalteLio.Desktop;
sealed record SiteEditorRules(TransferPolicyLayer? GlobalUpload,TransferPolicyLayer? GlobalDownload);

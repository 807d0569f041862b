/*
 * Reports the file open in Inventor as the tracked document. GetDocumentInfo reads the active
 * document's full path over COM and stores the result under the current window title. When
 * Inventor answers that it is busy, the entry stored earlier for that title is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Oblatix.ManicTime.Common.Win32.COM;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Keep)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// COM error code that Inventor raises when it turns a call away because it is busy.
    /// COMException reports it as a negative int, so it is compared after an unchecked cast.
    /// </summary>
    private const uint RpcServerCallRetryLater = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase);
    }

    private DocumentInfo RetrieveCurrentDocument()
    {
        dynamic inventorApp = null;
        DocumentInfo result = null;

        try
        {
            // Bind to the currently active Inventor instance.
            inventorApp = MarshalEx.GetActiveObject("Inventor.Application");

            // This variable represents the document retrieved from the Inventor application.
            dynamic activeDocument = ReflectionDynamicWrapperExtension.AsDynamic(inventorApp).ActiveDocument;

            dynamic fileName = ReflectionDynamicWrapperExtension.AsDynamic(activeDocument).FullFileName;

            // A null or empty path builds no DocumentInfo, so the method returns null.
            if (!string.IsNullOrEmpty(fileName))
            {
                DocumentInfo documentInfo = new DocumentInfo();

                // For example, C:\Parts\Bracket.ipt gives the group name Bracket, while the full
                // path stays as the document name.
                documentInfo.DocumentGroupName = Path.GetFileNameWithoutExtension(fileName);
                documentInfo.DocumentName = fileName;

                documentInfo.DocumentType = "Inventor Document";

                result = documentInfo;
            }
        }
        finally
        {
            if (inventorApp != null)
                Marshal.ReleaseComObject(inventorApp);
        }

        return result;
    }

    private readonly Dictionary<string, DocumentInfo> mCachedDocuments = new Dictionary<string, DocumentInfo>();

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        // A null title maps to the empty key because Dictionary rejects null keys.
        var windowTitle = application.WindowTitle ?? "";
        try
        {
            var document = RetrieveCurrentDocument();
            // Null results are stored too, so a busy call after an empty path also returns null.
            // Entries are never removed.
            mCachedDocuments[windowTitle] = document;
            return document;
        }
        catch (COMException ex) when (unchecked((uint)ex.ErrorCode) == RpcServerCallRetryLater)
        {
            // Inventor is busy: the document last seen under this window title stands.
            return mCachedDocuments.GetValueOrDefault(windowTitle);
        }
    }
}

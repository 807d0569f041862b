using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Plugins.Acrobat;

public class AcrobatPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByWindowTitle)]
public class AcrobatRetreiver : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // Matching is case-insensitive on the process name only.
        return string.Equals(application.ProcessName, "Acrobat", StringComparison.OrdinalIgnoreCase);
    }

    private string lastTitle;
    private DocumentInfo lastFoundDocumentInfo;

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        // The COM lookup runs only when the window title changes; a null result is cached too, so
        // a failed lookup is not retried until the title changes.
        if (lastTitle != application.WindowTitle)
        {
            lastFoundDocumentInfo = DoRetreive();
            // The title is stored after the lookup, so a title that repeats reuses the last
            // result.
            lastTitle = application.WindowTitle;
        }

        return lastFoundDocumentInfo;
    }

   

    private DocumentInfo DoRetreive()
    {
        object avDoc = null;
        object pdDoc = null;
        object jsObj = null;
        object jsDoc = null;
        object pathValue = null;
        try
        {
            // Creating the "AcroExch.avdoc" COM object can throw if that ProgID is not registered;
            // the catch below logs it and returns null.
            avDoc = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.avdoc"));
            pdDoc = Invoke(avDoc, "GetPDDoc", BindingFlags.InvokeMethod);

            if (pdDoc == null)
            {
                ApplicationLog.WriteInfo("Could not get PDDoc instance");
                return null;
            }

            jsObj = Invoke(pdDoc, "GetJSObject", BindingFlags.InvokeMethod);

            jsDoc = Invoke(jsObj, "GetDocument", BindingFlags.InvokeMethod);

            pathValue = Invoke(jsDoc, "path", BindingFlags.GetProperty);

            if (pathValue != null)
            {
                var path = pathValue.ToString();
                if (path.StartsWith("/"))
                {
                    // A path of the form "/C/dir/file.pdf" becomes "C:\dir\file.pdf": the second
                    // character is taken as the drive letter. Paths not starting with "/" yield
                    // null.
                    path = path.Substring(1, 1) + ":" + path.Substring(2);
                    path = path.Replace('/', '\\');
                    return new DocumentInfo
                    {
                        DocumentGroupName = Path.GetFileName(path),
                        DocumentName = path,
                        DocumentType = "AcrobatHandler"
                    };
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        finally
        {
            // COM objects are released innermost first, in reverse of the order they were
            // obtained; each may be null if an earlier step threw.
            if (jsDoc != null)
                Marshal.ReleaseComObject(jsDoc);

            if (jsObj != null)
                Marshal.ReleaseComObject(jsObj);

            if (pdDoc != null)
                Marshal.ReleaseComObject(pdDoc);

            if (avDoc != null)
                Marshal.ReleaseComObject(avDoc);
        }

        return null;
    }

    private static object Invoke(object target, string name, BindingFlags bindingFlags, params object[] args)
    {
        return target.GetType().InvokeMember(name, bindingFlags, null, target, args);
    }
}

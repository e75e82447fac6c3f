using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[DebuggerNonUserCode]
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
internal sealed class Resources2
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal Resources2()
    {
    }

    internal static ResourceManager GetResourceManager()
    {
        if (object.ReferenceEquals(resourceMan, null))
        {
            ResourceManager temp = new ResourceManager(StringDecoder.DecodeString(898559264), typeof(Resources2).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }

    internal static CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(CultureInfo value)
    {
        resourceCulture = value;
    }

    internal static string UPDATE_MSG_CHECK_IMAGE
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_CHECK_IMAGE", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_FAIL
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_FAIL", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_FAIL_CONNECTION
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_FAIL_CONNECTION", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_FAIL_CORRUPT
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_FAIL_CORRUPT", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_FAIL_MISMATCH
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_FAIL_MISMATCH", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_PORT_BUSY
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_PORT_BUSY", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_SAVING
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_SAVING", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_CONNECTION
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_CONNECTION", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_DELETE_INFO
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_DELETE_INFO", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_READCOUNT
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_READCOUNT", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_RECEIVE
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_RECEIVE", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_REGISTER_FONT
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_REGISTER_FONT", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_STATUS_UPLOAD
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_STATUS_UPLOAD", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_SUCCESS
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_SUCCESS", resourceCulture);
        }
    }

    internal static string UPDATE_MSG_TIMEOUT
    {
        get
        {
            return GetResourceManager().GetString("UPDATE_MSG_TIMEOUT", resourceCulture);
        }
    }
}

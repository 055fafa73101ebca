/*
 * Sends messages at five log4net levels through one shared logger that the static constructor
 * creates once. Every method swallows any exception, so a logging call never throws into its
 * caller, and if the logger could not be created, each call does nothing.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Repository.Hierarchy;

namespace AlreLix.PCPOS.Sadad.Core;

public static class Logger
{
    /// <summary>
    /// Null when the lookup in the static constructor failed; each method checks it with ?. before
    /// use.
    /// </summary>
    static readonly ILog log;

    static Logger()
    {
        try {
            // DeclaringType here is Logger itself, so every message is logged under Logger's own
            // full type name rather than the calling class.
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        } catch {}
    }

    #region Debug

    public static void Debug(object message)
    {
        try {
            log?.Debug(message);
        } catch {}
    }

    /// <summary>
    /// The overloads that take an exception pass it to log4net together with the message, and each
    /// level below repeats this pair.
    /// </summary>
    public static void Debug(object message, Exception ex)
    {
        try {
            log?.Debug(message, ex);
        } catch {}
    }

    #endregion

    #region Info

    public static void Info(object message)
    {
        try{
            log?.Info(message);
        }catch{}
    }

    public static void Info(object message, Exception ex)
    {
        try
        {
            log?.Info(message, ex);
        }
        catch { }
    }

    #endregion


    #region Warn

    public static void Warn(object message)
    {
        try{
            log?.Warn(message);
        }catch {}
    }

    public static void Warn(object message, Exception ex)
    {
        try{
            log?.Warn(message,ex);
        }catch{}
    }

    #endregion

    
    #region Error

    public static void Error(object message)
    {
        try{
            log?.Error(message);
        }catch{}
    }

    public static void Error(object message, Exception ex)
    {
        try
        {
            log?.Error(message, ex);
        }
        catch { }
    }

    #endregion
    
    #region Fatal

    public static void Fatal(object message)
    {
        try{
            log?.Fatal(message);
        }catch{}
    }

    /// <summary>
    /// Fatal is the highest of the five levels offered here; like the others, it returns silently
    /// if log4net throws.
    /// </summary>
    public static void Fatal(object message, Exception ex)
    {
        try{
            log?.Fatal(message, ex);
        }catch{}
    }

    #endregion

}

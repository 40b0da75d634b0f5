using CommonFunctionality.Enumerations;
using System;
using System.Diagnostics;

using SystemFramework;

namespace LoggerLib
{
    /// <summary>
    /// these are the messages that we will send back to the parent app when we receive new messages from the HWTC
    /// </summary>
    ///<param name="Level">Level of trace for source</param> 
    ///<param name="message">the line we are recording</param> 
    public delegate void OnLogging(TraceLevel Level, String message);
}

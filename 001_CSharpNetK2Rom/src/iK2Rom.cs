/*
 * Contract for starting a process: set the server, project, process, folio and comma-separated
 * field names and values, call CreateProcess, then read Data.
 */
using System;

interface iK2Rom
{
    bool CreateProcess( );
    String Project
    {
        get;
        set;
    }
    String Process
    {
        get;
        set;
    }
    String Server
    {
        get;
        set;
    }
    String Folio
    {
        get;
        set;
    }
    String Data
    {
        get;
        set;
    }
    String DataFieldsCommaDelStrNames
    {
        get;
        set;
    }
    String DataFieldsCommaDelStrValues
    {
        get;
        set;
    }
}

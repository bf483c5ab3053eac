namespace CYNOVIA
{
    /// <summary>
    /// Module of a log line; its name is the module name in the log and in the settings.
    /// </summary>
    public enum LogModule
    {
        // softswitch
        al_i,
        cache,
        debug,
        dump,
        email,
        fax,
        isup,
        mgcp_cp,
        ms,
        ms_i,
        points,
        regauth,
        sipmsg,
        ssk,

        // application server
        AppS_Runtime,
        ApplicationServer,
        CallXML,
        CdrWriter,
        Core,
        PlayAudioAction,
        ServerSide,
        WebClientSignalling,
        callsessions
    }
}

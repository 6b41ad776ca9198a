namespace PelleNex
{
    //user interaction queueing item
    //generic contract between core handler and UI client
    public enum ClientCmd
    {
        //user name check
        check_username = 1001,
        //host name check
        check_ap = 1002,
        //password check
        check_pwd = 1003,
        //autologin check
        check_autologin = 1004,
        //login
        login = 1005,
        //cancel login
        cancel_login = 1006,
        //set window handle
        set_window_handle = 1007,
        //input response
        input_resp = 1008,
        //web login
        web_login = 1009,
        //open a file
        open_file = 1010,
        //open a folder
        open_folder = 1011,
        //get recent
        get_recent = 1012,
        //pause sync
        toggle_pausesync = 1013,
        //toggle trace
        toggle_trace = 1014,
        //force sync
        force_sync = 1015,
        //purge cache
        purge_cache = 1016,
        //confirm response
        confirm_resp = 1017,
        //get the sync status info
        get_sync_status = 1018,
        //pause the sync task
        pause_sync_task = 1019,
        //resume the sync task
        resume_sync_task = 1020,
        //retry all sub tasks of a task
        retry_sync_taks = 1021,
        //delete sub task
        delete_subtask = 1022,
        //attach to folder
        attach_folder = 1023,
        //set proxy
        set_proxy = 1024,
        //drag attach response
        drag_attach_resp = 1025
    }
    //processing result
    public enum ClientCmdResult
    {
        /// <summary>
        /// Starts at 0 and counts up; excep is fixed at 100, so unknown is 101.
        /// </summary>
        success,
        failed,
        exit_now,
        no_dest,
        excep = 100,
        unknown
    }
    //engine cmd
    //corehandler to user-interaction handler contract.
    public enum ClientShellCmd
    {
        //login finished
        login_done = 2001,
        /// <summary>
        /// Implicitly 2002 through 2005; execute is set to 2007 explicitly, so 2006 is never used.
        /// </summary>
        login_failed,
        msg_title,
        msg_body,
        get_input,
        /// <summary>
        /// The next three values follow as 2008 to 2010.
        /// </summary>
        execute = 2007,
        //get records
        recent_resp,
        //sys status
        sys_status,
        //sync status
        sync_status,
        //locall page 
        local_page_show = 3000,
        /// <summary>
        /// Implicitly 3001.
        /// </summary>
        local_page_hide,
    }
    //state enum
    public enum ClientState
    {
        /// <summary>
        /// Values start at 0 by declaration order; inserting a member shifts every value after it.
        /// </summary>
        unnknown,
        init_sys,
        login,
        login_success,
        login_failed,
        offline,
        system_online,
        native_login,
        two_factor_login,
        web_login,
        two_factor_config,
        not_running
    }
    //os environment type
    public enum EnvOSType
    {
        /// <summary>
        /// Declaration order gives 0, 1, 2.
        /// </summary>
        winclient,
        winsvragent,
        mac,
        LINUX
    }
}

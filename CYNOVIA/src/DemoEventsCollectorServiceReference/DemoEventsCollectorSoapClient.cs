#pragma warning disable 1591

namespace CYNOVIA.DemoEventsCollectorServiceReference {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class DemoEventsCollectorSoapClient : System.ServiceModel.ClientBase<DemoEventsCollectorSoap>, DemoEventsCollectorSoap {
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginInsertEventDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndInsertEventDelegate;
        
        private System.Threading.SendOrPostCallback onInsertEventCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginInsertHelpEventDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndInsertHelpEventDelegate;
        
        private System.Threading.SendOrPostCallback onInsertHelpEventCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginInsertEncryptedEventWithLogDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndInsertEncryptedEventWithLogDelegate;
        
        private System.Threading.SendOrPostCallback onInsertEncryptedEventWithLogCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginGetLatestVersionDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndGetLatestVersionDelegate;
        
        private System.Threading.SendOrPostCallback onGetLatestVersionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginGetAuthTokenForTechSupportDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndGetAuthTokenForTechSupportDelegate;
        
        private System.Threading.SendOrPostCallback onGetAuthTokenForTechSupportCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginGetAuthTokenForClientDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndGetAuthTokenForClientDelegate;
        
        private System.Threading.SendOrPostCallback onGetAuthTokenForClientCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginSendTextChatMessageToSupportDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndSendTextChatMessageToSupportDelegate;
        
        private System.Threading.SendOrPostCallback onSendTextChatMessageToSupportCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginSendTextChatMessageFromSupportDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndSendTextChatMessageFromSupportDelegate;
        
        private System.Threading.SendOrPostCallback onSendTextChatMessageFromSupportCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginReceiveTextChatMessagesFromSupportDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndReceiveTextChatMessagesFromSupportDelegate;
        
        private System.Threading.SendOrPostCallback onReceiveTextChatMessagesFromSupportCompletedDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate onBeginReceiveTextChatMessagesFromClientsDelegate;
        
        private System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate onEndReceiveTextChatMessagesFromClientsDelegate;
        
        private System.Threading.SendOrPostCallback onReceiveTextChatMessagesFromClientsCompletedDelegate;
        
        public DemoEventsCollectorSoapClient() {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DemoEventsCollectorSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertEventCompleted;
        
        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertHelpEventCompleted;
        
        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertEncryptedEventWithLogCompleted;
        
        /// <remarks/>
        public event System.EventHandler<GetLatestVersionCompletedEventArgs> GetLatestVersionCompleted;
        
        /// <remarks/>
        public event System.EventHandler<GetAuthTokenForTechSupportCompletedEventArgs> GetAuthTokenForTechSupportCompleted;
        
        /// <remarks/>
        public event System.EventHandler<GetAuthTokenForClientCompletedEventArgs> GetAuthTokenForClientCompleted;
        
        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendTextChatMessageToSupportCompleted;
        
        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendTextChatMessageFromSupportCompleted;
        
        /// <remarks/>
        public event System.EventHandler<ReceiveTextChatMessagesFromSupportCompletedEventArgs> ReceiveTextChatMessagesFromSupportCompleted;
        
        /// <remarks/>
        public event System.EventHandler<ReceiveTextChatMessagesFromClientsCompletedEventArgs> ReceiveTextChatMessagesFromClientsCompleted;

        /// <remarks/>
        public void InsertEvent(DemoEvent event2, bool eventDataIsEncrypted) {
            base.Channel.InsertEvent(event2, eventDataIsEncrypted);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertEvent(DemoEvent event2, bool eventDataIsEncrypted, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertEvent(event2, eventDataIsEncrypted, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertEvent(System.IAsyncResult result) {
            base.Channel.EndInsertEvent(result);
        }
        
        private System.IAsyncResult OnBeginInsertEvent(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent event2 = ((DemoEvent)(inValues[0]));
            bool eventDataIsEncrypted = ((bool)(inValues[1]));
            return this.BeginInsertEvent(event2, eventDataIsEncrypted, callback, asyncState);
        }
        
        private object[] OnEndInsertEvent(System.IAsyncResult result) {
            this.EndInsertEvent(result);
            return null;
        }
        
        private void OnInsertEventCompleted(object state) {
            if ((this.InsertEventCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.InsertEventCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void InsertEventAsync(DemoEvent event2, bool eventDataIsEncrypted) {
            this.InsertEventAsync(event2, eventDataIsEncrypted, null);
        }
        
        /// <remarks/>
        public void InsertEventAsync(DemoEvent event2, bool eventDataIsEncrypted, object userState) {
            if ((this.onBeginInsertEventDelegate == null)) {
                this.onBeginInsertEventDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginInsertEvent);
            }
            if ((this.onEndInsertEventDelegate == null)) {
                this.onEndInsertEventDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndInsertEvent);
            }
            if ((this.onInsertEventCompletedDelegate == null)) {
                this.onInsertEventCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertEventCompleted);
            }
            base.InvokeAsync(this.onBeginInsertEventDelegate, new object[] {
                        event2,
                        eventDataIsEncrypted}, this.onEndInsertEventDelegate, this.onInsertEventCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void InsertHelpEvent(HelpEvent event2) {
            base.Channel.InsertHelpEvent(event2);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertHelpEvent(HelpEvent event2, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertHelpEvent(event2, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertHelpEvent(System.IAsyncResult result) {
            base.Channel.EndInsertHelpEvent(result);
        }
        
        private System.IAsyncResult OnBeginInsertHelpEvent(object[] inValues, System.AsyncCallback callback, object asyncState) {
            HelpEvent event2 = ((HelpEvent)(inValues[0]));
            return this.BeginInsertHelpEvent(event2, callback, asyncState);
        }
        
        private object[] OnEndInsertHelpEvent(System.IAsyncResult result) {
            this.EndInsertHelpEvent(result);
            return null;
        }
        
        private void OnInsertHelpEventCompleted(object state) {
            if ((this.InsertHelpEventCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.InsertHelpEventCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void InsertHelpEventAsync(HelpEvent event2) {
            this.InsertHelpEventAsync(event2, null);
        }
        
        /// <remarks/>
        public void InsertHelpEventAsync(HelpEvent event2, object userState) {
            if ((this.onBeginInsertHelpEventDelegate == null)) {
                this.onBeginInsertHelpEventDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginInsertHelpEvent);
            }
            if ((this.onEndInsertHelpEventDelegate == null)) {
                this.onEndInsertHelpEventDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndInsertHelpEvent);
            }
            if ((this.onInsertHelpEventCompletedDelegate == null)) {
                this.onInsertHelpEventCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertHelpEventCompleted);
            }
            base.InvokeAsync(this.onBeginInsertHelpEventDelegate, new object[] {
                        event2}, this.onEndInsertHelpEventDelegate, this.onInsertHelpEventCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        InsertEncryptedEventWithLogResponse DemoEventsCollectorSoap.InsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request) {
            return base.Channel.InsertEncryptedEventWithLog(request);
        }
        
        /// <remarks/>
        public void InsertEncryptedEventWithLog(DemoEvent event2, byte[] compressedEncryptedLogFile, string logFileType) {
            InsertEncryptedEventWithLogRequest inValue = new InsertEncryptedEventWithLogRequest();
            inValue.event2 = event2;
            inValue.compressedEncryptedLogFile = compressedEncryptedLogFile;
            inValue.logFileType = logFileType;
            InsertEncryptedEventWithLogResponse retVal = ((DemoEventsCollectorSoap)(this)).InsertEncryptedEventWithLog(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult DemoEventsCollectorSoap.BeginInsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertEncryptedEventWithLog(request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertEncryptedEventWithLog(DemoEvent event2, byte[] compressedEncryptedLogFile, string logFileType, System.AsyncCallback callback, object asyncState) {
            InsertEncryptedEventWithLogRequest inValue = new InsertEncryptedEventWithLogRequest();
            inValue.event2 = event2;
            inValue.compressedEncryptedLogFile = compressedEncryptedLogFile;
            inValue.logFileType = logFileType;
            return ((DemoEventsCollectorSoap)(this)).BeginInsertEncryptedEventWithLog(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        InsertEncryptedEventWithLogResponse DemoEventsCollectorSoap.EndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            return base.Channel.EndInsertEncryptedEventWithLog(result);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            ((DemoEventsCollectorSoap)(this)).EndInsertEncryptedEventWithLog(result);
        }
        
        private System.IAsyncResult OnBeginInsertEncryptedEventWithLog(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent event2 = ((DemoEvent)(inValues[0]));
            byte[] compressedEncryptedLogFile = ((byte[])(inValues[1]));
            string logFileType = ((string)(inValues[2]));
            return this.BeginInsertEncryptedEventWithLog(event2, compressedEncryptedLogFile, logFileType, callback, asyncState);
        }
        
        private object[] OnEndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            this.EndInsertEncryptedEventWithLog(result);
            return null;
        }
        
        private void OnInsertEncryptedEventWithLogCompleted(object state) {
            if ((this.InsertEncryptedEventWithLogCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.InsertEncryptedEventWithLogCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void InsertEncryptedEventWithLogAsync(DemoEvent event2, byte[] compressedEncryptedLogFile, string logFileType) {
            this.InsertEncryptedEventWithLogAsync(event2, compressedEncryptedLogFile, logFileType, null);
        }
        
        /// <remarks/>
        public void InsertEncryptedEventWithLogAsync(DemoEvent event2, byte[] compressedEncryptedLogFile, string logFileType, object userState) {
            if ((this.onBeginInsertEncryptedEventWithLogDelegate == null)) {
                this.onBeginInsertEncryptedEventWithLogDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginInsertEncryptedEventWithLog);
            }
            if ((this.onEndInsertEncryptedEventWithLogDelegate == null)) {
                this.onEndInsertEncryptedEventWithLogDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndInsertEncryptedEventWithLog);
            }
            if ((this.onInsertEncryptedEventWithLogCompletedDelegate == null)) {
                this.onInsertEncryptedEventWithLogCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertEncryptedEventWithLogCompleted);
            }
            base.InvokeAsync(this.onBeginInsertEncryptedEventWithLogDelegate, new object[] {
                        event2,
                        compressedEncryptedLogFile,
                        logFileType}, this.onEndInsertEncryptedEventWithLogDelegate, this.onInsertEncryptedEventWithLogCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public LatestVerionOfFile[] GetLatestVersion(string assemblyFullName, string demoType) {
            return base.Channel.GetLatestVersion(assemblyFullName, demoType);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLatestVersion(string assemblyFullName, string demoType, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetLatestVersion(assemblyFullName, demoType, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public LatestVerionOfFile[] EndGetLatestVersion(System.IAsyncResult result) {
            return base.Channel.EndGetLatestVersion(result);
        }
        
        private System.IAsyncResult OnBeginGetLatestVersion(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string assemblyFullName = ((string)(inValues[0]));
            string demoType = ((string)(inValues[1]));
            return this.BeginGetLatestVersion(assemblyFullName, demoType, callback, asyncState);
        }
        
        private object[] OnEndGetLatestVersion(System.IAsyncResult result) {
            LatestVerionOfFile[] retVal = this.EndGetLatestVersion(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetLatestVersionCompleted(object state) {
            if ((this.GetLatestVersionCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetLatestVersionCompleted(this, new GetLatestVersionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void GetLatestVersionAsync(string assemblyFullName, string demoType) {
            this.GetLatestVersionAsync(assemblyFullName, demoType, null);
        }
        
        /// <remarks/>
        public void GetLatestVersionAsync(string assemblyFullName, string demoType, object userState) {
            if ((this.onBeginGetLatestVersionDelegate == null)) {
                this.onBeginGetLatestVersionDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginGetLatestVersion);
            }
            if ((this.onEndGetLatestVersionDelegate == null)) {
                this.onEndGetLatestVersionDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndGetLatestVersion);
            }
            if ((this.onGetLatestVersionCompletedDelegate == null)) {
                this.onGetLatestVersionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLatestVersionCompleted);
            }
            base.InvokeAsync(this.onBeginGetLatestVersionDelegate, new object[] {
                        assemblyFullName,
                        demoType}, this.onEndGetLatestVersionDelegate, this.onGetLatestVersionCompletedDelegate, userState);
        }

        /// <remarks/>
        public string GetAuthTokenForTechSupport(string password) {
            return base.Channel.GetAuthTokenForTechSupport(password);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetAuthTokenForTechSupport(string password, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetAuthTokenForTechSupport(password, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetAuthTokenForTechSupport(System.IAsyncResult result) {
            return base.Channel.EndGetAuthTokenForTechSupport(result);
        }
        
        private System.IAsyncResult OnBeginGetAuthTokenForTechSupport(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string password = ((string)(inValues[0]));
            return this.BeginGetAuthTokenForTechSupport(password, callback, asyncState);
        }
        
        private object[] OnEndGetAuthTokenForTechSupport(System.IAsyncResult result) {
            string retVal = this.EndGetAuthTokenForTechSupport(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetAuthTokenForTechSupportCompleted(object state) {
            if ((this.GetAuthTokenForTechSupportCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetAuthTokenForTechSupportCompleted(this, new GetAuthTokenForTechSupportCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void GetAuthTokenForTechSupportAsync(string password) {
            this.GetAuthTokenForTechSupportAsync(password, null);
        }
        
        /// <remarks/>
        public void GetAuthTokenForTechSupportAsync(string password, object userState) {
            if ((this.onBeginGetAuthTokenForTechSupportDelegate == null)) {
                this.onBeginGetAuthTokenForTechSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginGetAuthTokenForTechSupport);
            }
            if ((this.onEndGetAuthTokenForTechSupportDelegate == null)) {
                this.onEndGetAuthTokenForTechSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndGetAuthTokenForTechSupport);
            }
            if ((this.onGetAuthTokenForTechSupportCompletedDelegate == null)) {
                this.onGetAuthTokenForTechSupportCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAuthTokenForTechSupportCompleted);
            }
            base.InvokeAsync(this.onBeginGetAuthTokenForTechSupportDelegate, new object[] {
                        password}, this.onEndGetAuthTokenForTechSupportDelegate, this.onGetAuthTokenForTechSupportCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAuthTokenForClientResponse DemoEventsCollectorSoap.GetAuthTokenForClient(GetAuthTokenForClientRequest request) {
            return base.Channel.GetAuthTokenForClient(request);
        }
        
        /// <remarks/>
        public string GetAuthTokenForClient(System.Nullable<System.Guid> installationId) {
            GetAuthTokenForClientRequest inValue = new GetAuthTokenForClientRequest();
            inValue.installationId = installationId;
            GetAuthTokenForClientResponse retVal = ((DemoEventsCollectorSoap)(this)).GetAuthTokenForClient(inValue);
            return retVal.GetAuthTokenForClientResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult DemoEventsCollectorSoap.BeginGetAuthTokenForClient(GetAuthTokenForClientRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetAuthTokenForClient(request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetAuthTokenForClient(System.Nullable<System.Guid> installationId, System.AsyncCallback callback, object asyncState) {
            GetAuthTokenForClientRequest inValue = new GetAuthTokenForClientRequest();
            inValue.installationId = installationId;
            return ((DemoEventsCollectorSoap)(this)).BeginGetAuthTokenForClient(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAuthTokenForClientResponse DemoEventsCollectorSoap.EndGetAuthTokenForClient(System.IAsyncResult result) {
            return base.Channel.EndGetAuthTokenForClient(result);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetAuthTokenForClient(System.IAsyncResult result) {
            GetAuthTokenForClientResponse retVal = ((DemoEventsCollectorSoap)(this)).EndGetAuthTokenForClient(result);
            return retVal.GetAuthTokenForClientResult;
        }
        
        private System.IAsyncResult OnBeginGetAuthTokenForClient(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Nullable<System.Guid> installationId = ((System.Nullable<System.Guid>)(inValues[0]));
            return this.BeginGetAuthTokenForClient(installationId, callback, asyncState);
        }
        
        private object[] OnEndGetAuthTokenForClient(System.IAsyncResult result) {
            string retVal = this.EndGetAuthTokenForClient(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetAuthTokenForClientCompleted(object state) {
            if ((this.GetAuthTokenForClientCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetAuthTokenForClientCompleted(this, new GetAuthTokenForClientCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void GetAuthTokenForClientAsync(System.Nullable<System.Guid> installationId) {
            this.GetAuthTokenForClientAsync(installationId, null);
        }
        
        /// <remarks/>
        public void GetAuthTokenForClientAsync(System.Nullable<System.Guid> installationId, object userState) {
            if ((this.onBeginGetAuthTokenForClientDelegate == null)) {
                this.onBeginGetAuthTokenForClientDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginGetAuthTokenForClient);
            }
            if ((this.onEndGetAuthTokenForClientDelegate == null)) {
                this.onEndGetAuthTokenForClientDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndGetAuthTokenForClient);
            }
            if ((this.onGetAuthTokenForClientCompletedDelegate == null)) {
                this.onGetAuthTokenForClientCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAuthTokenForClientCompleted);
            }
            base.InvokeAsync(this.onBeginGetAuthTokenForClientDelegate, new object[] {
                        installationId}, this.onEndGetAuthTokenForClientDelegate, this.onGetAuthTokenForClientCompletedDelegate, userState);
        }

        /// <remarks/>
        public void SendTextChatMessageToSupport(DemoEvent event2, string authToken) {
            base.Channel.SendTextChatMessageToSupport(event2, authToken);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendTextChatMessageToSupport(DemoEvent event2, string authToken, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendTextChatMessageToSupport(event2, authToken, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndSendTextChatMessageToSupport(System.IAsyncResult result) {
            base.Channel.EndSendTextChatMessageToSupport(result);
        }
        
        private System.IAsyncResult OnBeginSendTextChatMessageToSupport(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent event2 = ((DemoEvent)(inValues[0]));
            string authToken = ((string)(inValues[1]));
            return this.BeginSendTextChatMessageToSupport(event2, authToken, callback, asyncState);
        }
        
        private object[] OnEndSendTextChatMessageToSupport(System.IAsyncResult result) {
            this.EndSendTextChatMessageToSupport(result);
            return null;
        }
        
        private void OnSendTextChatMessageToSupportCompleted(object state) {
            if ((this.SendTextChatMessageToSupportCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.SendTextChatMessageToSupportCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void SendTextChatMessageToSupportAsync(DemoEvent event2, string authToken) {
            this.SendTextChatMessageToSupportAsync(event2, authToken, null);
        }
        
        /// <remarks/>
        public void SendTextChatMessageToSupportAsync(DemoEvent event2, string authToken, object userState) {
            if ((this.onBeginSendTextChatMessageToSupportDelegate == null)) {
                this.onBeginSendTextChatMessageToSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginSendTextChatMessageToSupport);
            }
            if ((this.onEndSendTextChatMessageToSupportDelegate == null)) {
                this.onEndSendTextChatMessageToSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndSendTextChatMessageToSupport);
            }
            if ((this.onSendTextChatMessageToSupportCompletedDelegate == null)) {
                this.onSendTextChatMessageToSupportCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendTextChatMessageToSupportCompleted);
            }
            base.InvokeAsync(this.onBeginSendTextChatMessageToSupportDelegate, new object[] {
                        event2,
                        authToken}, this.onEndSendTextChatMessageToSupportDelegate, this.onSendTextChatMessageToSupportCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void SendTextChatMessageFromSupport(DemoEvent event2, string authToken) {
            base.Channel.SendTextChatMessageFromSupport(event2, authToken);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendTextChatMessageFromSupport(DemoEvent event2, string authToken, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendTextChatMessageFromSupport(event2, authToken, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndSendTextChatMessageFromSupport(System.IAsyncResult result) {
            base.Channel.EndSendTextChatMessageFromSupport(result);
        }
        
        private System.IAsyncResult OnBeginSendTextChatMessageFromSupport(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent event2 = ((DemoEvent)(inValues[0]));
            string authToken = ((string)(inValues[1]));
            return this.BeginSendTextChatMessageFromSupport(event2, authToken, callback, asyncState);
        }
        
        private object[] OnEndSendTextChatMessageFromSupport(System.IAsyncResult result) {
            this.EndSendTextChatMessageFromSupport(result);
            return null;
        }
        
        private void OnSendTextChatMessageFromSupportCompleted(object state) {
            if ((this.SendTextChatMessageFromSupportCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.SendTextChatMessageFromSupportCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void SendTextChatMessageFromSupportAsync(DemoEvent event2, string authToken) {
            this.SendTextChatMessageFromSupportAsync(event2, authToken, null);
        }
        
        /// <remarks/>
        public void SendTextChatMessageFromSupportAsync(DemoEvent event2, string authToken, object userState) {
            if ((this.onBeginSendTextChatMessageFromSupportDelegate == null)) {
                this.onBeginSendTextChatMessageFromSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginSendTextChatMessageFromSupport);
            }
            if ((this.onEndSendTextChatMessageFromSupportDelegate == null)) {
                this.onEndSendTextChatMessageFromSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndSendTextChatMessageFromSupport);
            }
            if ((this.onSendTextChatMessageFromSupportCompletedDelegate == null)) {
                this.onSendTextChatMessageFromSupportCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendTextChatMessageFromSupportCompleted);
            }
            base.InvokeAsync(this.onBeginSendTextChatMessageFromSupportDelegate, new object[] {
                        event2,
                        authToken}, this.onEndSendTextChatMessageFromSupportDelegate, this.onSendTextChatMessageFromSupportCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ReceiveTextChatMessagesFromSupportResponse DemoEventsCollectorSoap.ReceiveTextChatMessagesFromSupport(ReceiveTextChatMessagesFromSupportRequest request) {
            return base.Channel.ReceiveTextChatMessagesFromSupport(request);
        }
        
        /// <remarks/>
        public DemoEvent[] ReceiveTextChatMessagesFromSupport(System.Nullable<System.Guid> installationId, System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken) {
            ReceiveTextChatMessagesFromSupportRequest inValue = new ReceiveTextChatMessagesFromSupportRequest();
            inValue.installationId = installationId;
            inValue.timeOfPreviouslyReceivedMessageUtc = timeOfPreviouslyReceivedMessageUtc;
            inValue.authToken = authToken;
            ReceiveTextChatMessagesFromSupportResponse retVal = ((DemoEventsCollectorSoap)(this)).ReceiveTextChatMessagesFromSupport(inValue);
            return retVal.ReceiveTextChatMessagesFromSupportResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult DemoEventsCollectorSoap.BeginReceiveTextChatMessagesFromSupport(ReceiveTextChatMessagesFromSupportRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginReceiveTextChatMessagesFromSupport(request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginReceiveTextChatMessagesFromSupport(System.Nullable<System.Guid> installationId, System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken, System.AsyncCallback callback, object asyncState) {
            ReceiveTextChatMessagesFromSupportRequest inValue = new ReceiveTextChatMessagesFromSupportRequest();
            inValue.installationId = installationId;
            inValue.timeOfPreviouslyReceivedMessageUtc = timeOfPreviouslyReceivedMessageUtc;
            inValue.authToken = authToken;
            return ((DemoEventsCollectorSoap)(this)).BeginReceiveTextChatMessagesFromSupport(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ReceiveTextChatMessagesFromSupportResponse DemoEventsCollectorSoap.EndReceiveTextChatMessagesFromSupport(System.IAsyncResult result) {
            return base.Channel.EndReceiveTextChatMessagesFromSupport(result);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public DemoEvent[] EndReceiveTextChatMessagesFromSupport(System.IAsyncResult result) {
            ReceiveTextChatMessagesFromSupportResponse retVal = ((DemoEventsCollectorSoap)(this)).EndReceiveTextChatMessagesFromSupport(result);
            return retVal.ReceiveTextChatMessagesFromSupportResult;
        }
        
        private System.IAsyncResult OnBeginReceiveTextChatMessagesFromSupport(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Nullable<System.Guid> installationId = ((System.Nullable<System.Guid>)(inValues[0]));
            System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc = ((System.Nullable<System.DateTime>)(inValues[1]));
            string authToken = ((string)(inValues[2]));
            return this.BeginReceiveTextChatMessagesFromSupport(installationId, timeOfPreviouslyReceivedMessageUtc, authToken, callback, asyncState);
        }
        
        private object[] OnEndReceiveTextChatMessagesFromSupport(System.IAsyncResult result) {
            DemoEvent[] retVal = this.EndReceiveTextChatMessagesFromSupport(result);
            return new object[] {
                    retVal};
        }
        
        private void OnReceiveTextChatMessagesFromSupportCompleted(object state) {
            if ((this.ReceiveTextChatMessagesFromSupportCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.ReceiveTextChatMessagesFromSupportCompleted(this, new ReceiveTextChatMessagesFromSupportCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void ReceiveTextChatMessagesFromSupportAsync(System.Nullable<System.Guid> installationId, System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken) {
            this.ReceiveTextChatMessagesFromSupportAsync(installationId, timeOfPreviouslyReceivedMessageUtc, authToken, null);
        }
        
        /// <remarks/>
        public void ReceiveTextChatMessagesFromSupportAsync(System.Nullable<System.Guid> installationId, System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken, object userState) {
            if ((this.onBeginReceiveTextChatMessagesFromSupportDelegate == null)) {
                this.onBeginReceiveTextChatMessagesFromSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginReceiveTextChatMessagesFromSupport);
            }
            if ((this.onEndReceiveTextChatMessagesFromSupportDelegate == null)) {
                this.onEndReceiveTextChatMessagesFromSupportDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndReceiveTextChatMessagesFromSupport);
            }
            if ((this.onReceiveTextChatMessagesFromSupportCompletedDelegate == null)) {
                this.onReceiveTextChatMessagesFromSupportCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnReceiveTextChatMessagesFromSupportCompleted);
            }
            base.InvokeAsync(this.onBeginReceiveTextChatMessagesFromSupportDelegate, new object[] {
                        installationId,
                        timeOfPreviouslyReceivedMessageUtc,
                        authToken}, this.onEndReceiveTextChatMessagesFromSupportDelegate, this.onReceiveTextChatMessagesFromSupportCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ReceiveTextChatMessagesFromClientsResponse DemoEventsCollectorSoap.ReceiveTextChatMessagesFromClients(ReceiveTextChatMessagesFromClientsRequest request) {
            return base.Channel.ReceiveTextChatMessagesFromClients(request);
        }
        
        /// <remarks/>
        public DemoEvent[] ReceiveTextChatMessagesFromClients(System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken) {
            ReceiveTextChatMessagesFromClientsRequest inValue = new ReceiveTextChatMessagesFromClientsRequest();
            inValue.timeOfPreviouslyReceivedMessageUtc = timeOfPreviouslyReceivedMessageUtc;
            inValue.authToken = authToken;
            ReceiveTextChatMessagesFromClientsResponse retVal = ((DemoEventsCollectorSoap)(this)).ReceiveTextChatMessagesFromClients(inValue);
            return retVal.ReceiveTextChatMessagesFromClientsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult DemoEventsCollectorSoap.BeginReceiveTextChatMessagesFromClients(ReceiveTextChatMessagesFromClientsRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginReceiveTextChatMessagesFromClients(request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginReceiveTextChatMessagesFromClients(System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken, System.AsyncCallback callback, object asyncState) {
            ReceiveTextChatMessagesFromClientsRequest inValue = new ReceiveTextChatMessagesFromClientsRequest();
            inValue.timeOfPreviouslyReceivedMessageUtc = timeOfPreviouslyReceivedMessageUtc;
            inValue.authToken = authToken;
            return ((DemoEventsCollectorSoap)(this)).BeginReceiveTextChatMessagesFromClients(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ReceiveTextChatMessagesFromClientsResponse DemoEventsCollectorSoap.EndReceiveTextChatMessagesFromClients(System.IAsyncResult result) {
            return base.Channel.EndReceiveTextChatMessagesFromClients(result);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public DemoEvent[] EndReceiveTextChatMessagesFromClients(System.IAsyncResult result) {
            ReceiveTextChatMessagesFromClientsResponse retVal = ((DemoEventsCollectorSoap)(this)).EndReceiveTextChatMessagesFromClients(result);
            return retVal.ReceiveTextChatMessagesFromClientsResult;
        }
        
        private System.IAsyncResult OnBeginReceiveTextChatMessagesFromClients(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc = ((System.Nullable<System.DateTime>)(inValues[0]));
            string authToken = ((string)(inValues[1]));
            return this.BeginReceiveTextChatMessagesFromClients(timeOfPreviouslyReceivedMessageUtc, authToken, callback, asyncState);
        }
        
        private object[] OnEndReceiveTextChatMessagesFromClients(System.IAsyncResult result) {
            DemoEvent[] retVal = this.EndReceiveTextChatMessagesFromClients(result);
            return new object[] {
                    retVal};
        }
        
        private void OnReceiveTextChatMessagesFromClientsCompleted(object state) {
            if ((this.ReceiveTextChatMessagesFromClientsCompleted != null)) {
                System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.ReceiveTextChatMessagesFromClientsCompleted(this, new ReceiveTextChatMessagesFromClientsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void ReceiveTextChatMessagesFromClientsAsync(System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken) {
            this.ReceiveTextChatMessagesFromClientsAsync(timeOfPreviouslyReceivedMessageUtc, authToken, null);
        }
        
        /// <remarks/>
        public void ReceiveTextChatMessagesFromClientsAsync(System.Nullable<System.DateTime> timeOfPreviouslyReceivedMessageUtc, string authToken, object userState) {
            if ((this.onBeginReceiveTextChatMessagesFromClientsDelegate == null)) {
                this.onBeginReceiveTextChatMessagesFromClientsDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.BeginOperationDelegate(this.OnBeginReceiveTextChatMessagesFromClients);
            }
            if ((this.onEndReceiveTextChatMessagesFromClientsDelegate == null)) {
                this.onEndReceiveTextChatMessagesFromClientsDelegate = new System.ServiceModel.ClientBase<DemoEventsCollectorSoap>.EndOperationDelegate(this.OnEndReceiveTextChatMessagesFromClients);
            }
            if ((this.onReceiveTextChatMessagesFromClientsCompletedDelegate == null)) {
                this.onReceiveTextChatMessagesFromClientsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnReceiveTextChatMessagesFromClientsCompleted);
            }
            base.InvokeAsync(this.onBeginReceiveTextChatMessagesFromClientsDelegate, new object[] {
                        timeOfPreviouslyReceivedMessageUtc,
                        authToken}, this.onEndReceiveTextChatMessagesFromClientsDelegate, this.onReceiveTextChatMessagesFromClientsCompletedDelegate, userState);
        }
    }
}

#pragma warning restore 1591

#pragma warning disable 1591

namespace GartaZo.WSIMFS {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(FSItemAttributes))]
    [System.Web.Services.WebServiceBindingAttribute(Name="IMFSSoap", Namespace="http://services.brasavex.com/ws/IMFS")]
    public class IMFS : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback ListFolderOperationCompleted;
        
        private System.Threading.SendOrPostCallback CopyFilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback CopyFoldersOperationCompleted;
        
        private System.Threading.SendOrPostCallback MoveFilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback CreateFoldersOperationCompleted;
        
        private System.Threading.SendOrPostCallback MoveFoldersOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetUploadNodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetStorageNodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback RenameFileOperationCompleted;
        
        private System.Threading.SendOrPostCallback RenameFolderOperationCompleted;
        
        private System.Threading.SendOrPostCallback DeleteFilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback DeleteFoldersOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDownloadNodesOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDownloadLinksOperationCompleted;
        
        private System.Threading.SendOrPostCallback SearchFileSystemOperationCompleted;
        
        private System.Threading.SendOrPostCallback SideloadOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public IMFS() {
            this.Url = global::GartaZo.Properties.Settings.Default.GartaZo_WSIMFS_IMFS;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event ListFolderCompletedEventHandler ListFolderCompleted;
        
        /// <remarks/>
        public event CopyFilesCompletedEventHandler CopyFilesCompleted;
        
        /// <remarks/>
        public event CopyFoldersCompletedEventHandler CopyFoldersCompleted;
        
        /// <remarks/>
        public event MoveFilesCompletedEventHandler MoveFilesCompleted;
        
        /// <remarks/>
        public event CreateFoldersCompletedEventHandler CreateFoldersCompleted;
        
        /// <remarks/>
        public event MoveFoldersCompletedEventHandler MoveFoldersCompleted;
        
        /// <remarks/>
        public event GetUploadNodeCompletedEventHandler GetUploadNodeCompleted;
        
        /// <remarks/>
        public event GetStorageNodeCompletedEventHandler GetStorageNodeCompleted;
        
        /// <remarks/>
        public event RenameFileCompletedEventHandler RenameFileCompleted;
        
        /// <remarks/>
        public event RenameFolderCompletedEventHandler RenameFolderCompleted;
        
        /// <remarks/>
        public event DeleteFilesCompletedEventHandler DeleteFilesCompleted;
        
        /// <remarks/>
        public event DeleteFoldersCompletedEventHandler DeleteFoldersCompleted;
        
        /// <remarks/>
        public event GetDownloadNodesCompletedEventHandler GetDownloadNodesCompleted;
        
        /// <remarks/>
        public event GetDownloadLinksCompletedEventHandler GetDownloadLinksCompleted;
        
        /// <remarks/>
        public event SearchFileSystemCompletedEventHandler SearchFileSystemCompleted;
        
        /// <remarks/>
        public event SideloadCompletedEventHandler SideloadCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/ListFolder", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public FSFolderList ListFolder(string sessionToken, string folderPath, int pageNumber, int pageSize, string sortCode, bool sortDescending) {
            object[] results = this.Invoke("ListFolder", new object[] {
                        sessionToken,
                        folderPath,
                        pageNumber,
                        pageSize,
                        sortCode,
                        sortDescending});
            return ((FSFolderList)(results[0]));
        }
        
        /// <remarks/>
        public void ListFolderAsync(string sessionToken, string folderPath, int pageNumber, int pageSize, string sortCode, bool sortDescending) {
            this.ListFolderAsync(sessionToken, folderPath, pageNumber, pageSize, sortCode, sortDescending, null);
        }
        
        /// <remarks/>
        public void ListFolderAsync(string sessionToken, string folderPath, int pageNumber, int pageSize, string sortCode, bool sortDescending, object userState) {
            if ((this.ListFolderOperationCompleted == null)) {
                this.ListFolderOperationCompleted = new System.Threading.SendOrPostCallback(this.OnListFolderOperationCompleted);
            }
            this.InvokeAsync("ListFolder", new object[] {
                        sessionToken,
                        folderPath,
                        pageNumber,
                        pageSize,
                        sortCode,
                        sortDescending}, this.ListFolderOperationCompleted, userState);
        }
        
        private void OnListFolderOperationCompleted(object arg) {
            if ((this.ListFolderCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ListFolderCompleted(this, new ListFolderCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/CopyFiles", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CopyFiles(string sessionToken, string[] srcFilePaths, string destFolderPath) {
            this.Invoke("CopyFiles", new object[] {
                        sessionToken,
                        srcFilePaths,
                        destFolderPath});
        }
        
        /// <remarks/>
        public void CopyFilesAsync(string sessionToken, string[] srcFilePaths, string destFolderPath) {
            this.CopyFilesAsync(sessionToken, srcFilePaths, destFolderPath, null);
        }
        
        /// <remarks/>
        public void CopyFilesAsync(string sessionToken, string[] srcFilePaths, string destFolderPath, object userState) {
            if ((this.CopyFilesOperationCompleted == null)) {
                this.CopyFilesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCopyFilesOperationCompleted);
            }
            this.InvokeAsync("CopyFiles", new object[] {
                        sessionToken,
                        srcFilePaths,
                        destFolderPath}, this.CopyFilesOperationCompleted, userState);
        }
        
        private void OnCopyFilesOperationCompleted(object arg) {
            if ((this.CopyFilesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CopyFilesCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/CopyFolders", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CopyFolders(string sessionToken, string[] srcFolderPaths, string destFolderPath) {
            this.Invoke("CopyFolders", new object[] {
                        sessionToken,
                        srcFolderPaths,
                        destFolderPath});
        }
        
        /// <remarks/>
        public void CopyFoldersAsync(string sessionToken, string[] srcFolderPaths, string destFolderPath) {
            this.CopyFoldersAsync(sessionToken, srcFolderPaths, destFolderPath, null);
        }
        
        /// <remarks/>
        public void CopyFoldersAsync(string sessionToken, string[] srcFolderPaths, string destFolderPath, object userState) {
            if ((this.CopyFoldersOperationCompleted == null)) {
                this.CopyFoldersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCopyFoldersOperationCompleted);
            }
            this.InvokeAsync("CopyFolders", new object[] {
                        sessionToken,
                        srcFolderPaths,
                        destFolderPath}, this.CopyFoldersOperationCompleted, userState);
        }
        
        private void OnCopyFoldersOperationCompleted(object arg) {
            if ((this.CopyFoldersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CopyFoldersCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/MoveFiles", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void MoveFiles(string sessionToken, string[] srcFilePaths, string destFolderPath) {
            this.Invoke("MoveFiles", new object[] {
                        sessionToken,
                        srcFilePaths,
                        destFolderPath});
        }
        
        /// <remarks/>
        public void MoveFilesAsync(string sessionToken, string[] srcFilePaths, string destFolderPath) {
            this.MoveFilesAsync(sessionToken, srcFilePaths, destFolderPath, null);
        }
        
        /// <remarks/>
        public void MoveFilesAsync(string sessionToken, string[] srcFilePaths, string destFolderPath, object userState) {
            if ((this.MoveFilesOperationCompleted == null)) {
                this.MoveFilesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMoveFilesOperationCompleted);
            }
            this.InvokeAsync("MoveFiles", new object[] {
                        sessionToken,
                        srcFilePaths,
                        destFolderPath}, this.MoveFilesOperationCompleted, userState);
        }
        
        private void OnMoveFilesOperationCompleted(object arg) {
            if ((this.MoveFilesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MoveFilesCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/CreateFolders", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CreateFolders(string sessionToken, string[] folderPaths) {
            this.Invoke("CreateFolders", new object[] {
                        sessionToken,
                        folderPaths});
        }
        
        /// <remarks/>
        public void CreateFoldersAsync(string sessionToken, string[] folderPaths) {
            this.CreateFoldersAsync(sessionToken, folderPaths, null);
        }
        
        /// <remarks/>
        public void CreateFoldersAsync(string sessionToken, string[] folderPaths, object userState) {
            if ((this.CreateFoldersOperationCompleted == null)) {
                this.CreateFoldersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCreateFoldersOperationCompleted);
            }
            this.InvokeAsync("CreateFolders", new object[] {
                        sessionToken,
                        folderPaths}, this.CreateFoldersOperationCompleted, userState);
        }
        
        private void OnCreateFoldersOperationCompleted(object arg) {
            if ((this.CreateFoldersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CreateFoldersCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/MoveFolders", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void MoveFolders(string sessionToken, string[] srcFolderPaths, string destFolderPath) {
            this.Invoke("MoveFolders", new object[] {
                        sessionToken,
                        srcFolderPaths,
                        destFolderPath});
        }
        
        /// <remarks/>
        public void MoveFoldersAsync(string sessionToken, string[] srcFolderPaths, string destFolderPath) {
            this.MoveFoldersAsync(sessionToken, srcFolderPaths, destFolderPath, null);
        }
        
        /// <remarks/>
        public void MoveFoldersAsync(string sessionToken, string[] srcFolderPaths, string destFolderPath, object userState) {
            if ((this.MoveFoldersOperationCompleted == null)) {
                this.MoveFoldersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMoveFoldersOperationCompleted);
            }
            this.InvokeAsync("MoveFolders", new object[] {
                        sessionToken,
                        srcFolderPaths,
                        destFolderPath}, this.MoveFoldersOperationCompleted, userState);
        }
        
        private void OnMoveFoldersOperationCompleted(object arg) {
            if ((this.MoveFoldersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MoveFoldersCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/GetUploadNode", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public UploadNode GetUploadNode(string sessionToken, long sizeBytes) {
            object[] results = this.Invoke("GetUploadNode", new object[] {
                        sessionToken,
                        sizeBytes});
            return ((UploadNode)(results[0]));
        }
        
        /// <remarks/>
        public void GetUploadNodeAsync(string sessionToken, long sizeBytes) {
            this.GetUploadNodeAsync(sessionToken, sizeBytes, null);
        }
        
        /// <remarks/>
        public void GetUploadNodeAsync(string sessionToken, long sizeBytes, object userState) {
            if ((this.GetUploadNodeOperationCompleted == null)) {
                this.GetUploadNodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetUploadNodeOperationCompleted);
            }
            this.InvokeAsync("GetUploadNode", new object[] {
                        sessionToken,
                        sizeBytes}, this.GetUploadNodeOperationCompleted, userState);
        }
        
        private void OnGetUploadNodeOperationCompleted(object arg) {
            if ((this.GetUploadNodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetUploadNodeCompleted(this, new GetUploadNodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/GetStorageNode", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public StorageNode GetStorageNode(string sessionToken, long sizeBytes, string restrictedIP) {
            object[] results = this.Invoke("GetStorageNode", new object[] {
                        sessionToken,
                        sizeBytes,
                        restrictedIP});
            return ((StorageNode)(results[0]));
        }
        
        /// <remarks/>
        public void GetStorageNodeAsync(string sessionToken, long sizeBytes, string restrictedIP) {
            this.GetStorageNodeAsync(sessionToken, sizeBytes, restrictedIP, null);
        }
        
        /// <remarks/>
        public void GetStorageNodeAsync(string sessionToken, long sizeBytes, string restrictedIP, object userState) {
            if ((this.GetStorageNodeOperationCompleted == null)) {
                this.GetStorageNodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetStorageNodeOperationCompleted);
            }
            this.InvokeAsync("GetStorageNode", new object[] {
                        sessionToken,
                        sizeBytes,
                        restrictedIP}, this.GetStorageNodeOperationCompleted, userState);
        }
        
        private void OnGetStorageNodeOperationCompleted(object arg) {
            if ((this.GetStorageNodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetStorageNodeCompleted(this, new GetStorageNodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/RenameFile", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void RenameFile(string sessionToken, string filePath, string newFileName) {
            this.Invoke("RenameFile", new object[] {
                        sessionToken,
                        filePath,
                        newFileName});
        }
        
        /// <remarks/>
        public void RenameFileAsync(string sessionToken, string filePath, string newFileName) {
            this.RenameFileAsync(sessionToken, filePath, newFileName, null);
        }
        
        /// <remarks/>
        public void RenameFileAsync(string sessionToken, string filePath, string newFileName, object userState) {
            if ((this.RenameFileOperationCompleted == null)) {
                this.RenameFileOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRenameFileOperationCompleted);
            }
            this.InvokeAsync("RenameFile", new object[] {
                        sessionToken,
                        filePath,
                        newFileName}, this.RenameFileOperationCompleted, userState);
        }
        
        private void OnRenameFileOperationCompleted(object arg) {
            if ((this.RenameFileCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RenameFileCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/RenameFolder", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void RenameFolder(string sessionToken, string folderPath, string newFolderName) {
            this.Invoke("RenameFolder", new object[] {
                        sessionToken,
                        folderPath,
                        newFolderName});
        }
        
        /// <remarks/>
        public void RenameFolderAsync(string sessionToken, string folderPath, string newFolderName) {
            this.RenameFolderAsync(sessionToken, folderPath, newFolderName, null);
        }
        
        /// <remarks/>
        public void RenameFolderAsync(string sessionToken, string folderPath, string newFolderName, object userState) {
            if ((this.RenameFolderOperationCompleted == null)) {
                this.RenameFolderOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRenameFolderOperationCompleted);
            }
            this.InvokeAsync("RenameFolder", new object[] {
                        sessionToken,
                        folderPath,
                        newFolderName}, this.RenameFolderOperationCompleted, userState);
        }
        
        private void OnRenameFolderOperationCompleted(object arg) {
            if ((this.RenameFolderCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RenameFolderCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/DeleteFiles", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void DeleteFiles(string sessionToken, string[] filePaths) {
            this.Invoke("DeleteFiles", new object[] {
                        sessionToken,
                        filePaths});
        }
        
        /// <remarks/>
        public void DeleteFilesAsync(string sessionToken, string[] filePaths) {
            this.DeleteFilesAsync(sessionToken, filePaths, null);
        }
        
        /// <remarks/>
        public void DeleteFilesAsync(string sessionToken, string[] filePaths, object userState) {
            if ((this.DeleteFilesOperationCompleted == null)) {
                this.DeleteFilesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnDeleteFilesOperationCompleted);
            }
            this.InvokeAsync("DeleteFiles", new object[] {
                        sessionToken,
                        filePaths}, this.DeleteFilesOperationCompleted, userState);
        }
        
        private void OnDeleteFilesOperationCompleted(object arg) {
            if ((this.DeleteFilesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.DeleteFilesCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/DeleteFolders", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void DeleteFolders(string sessionToken, string[] folderPaths) {
            this.Invoke("DeleteFolders", new object[] {
                        sessionToken,
                        folderPaths});
        }
        
        /// <remarks/>
        public void DeleteFoldersAsync(string sessionToken, string[] folderPaths) {
            this.DeleteFoldersAsync(sessionToken, folderPaths, null);
        }
        
        /// <remarks/>
        public void DeleteFoldersAsync(string sessionToken, string[] folderPaths, object userState) {
            if ((this.DeleteFoldersOperationCompleted == null)) {
                this.DeleteFoldersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnDeleteFoldersOperationCompleted);
            }
            this.InvokeAsync("DeleteFolders", new object[] {
                        sessionToken,
                        folderPaths}, this.DeleteFoldersOperationCompleted, userState);
        }
        
        private void OnDeleteFoldersOperationCompleted(object arg) {
            if ((this.DeleteFoldersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.DeleteFoldersCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/GetDownloadNodes", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetDownloadNodes(string sessionToken, string[] filePaths) {
            object[] results = this.Invoke("GetDownloadNodes", new object[] {
                        sessionToken,
                        filePaths});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public void GetDownloadNodesAsync(string sessionToken, string[] filePaths) {
            this.GetDownloadNodesAsync(sessionToken, filePaths, null);
        }
        
        /// <remarks/>
        public void GetDownloadNodesAsync(string sessionToken, string[] filePaths, object userState) {
            if ((this.GetDownloadNodesOperationCompleted == null)) {
                this.GetDownloadNodesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDownloadNodesOperationCompleted);
            }
            this.InvokeAsync("GetDownloadNodes", new object[] {
                        sessionToken,
                        filePaths}, this.GetDownloadNodesOperationCompleted, userState);
        }
        
        private void OnGetDownloadNodesOperationCompleted(object arg) {
            if ((this.GetDownloadNodesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDownloadNodesCompleted(this, new GetDownloadNodesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/GetDownloadLinks", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Download[] GetDownloadLinks(string sessionToken, string[] filePaths, int expiration, string restrictedIP) {
            object[] results = this.Invoke("GetDownloadLinks", new object[] {
                        sessionToken,
                        filePaths,
                        expiration,
                        restrictedIP});
            return ((Download[])(results[0]));
        }
        
        /// <remarks/>
        public void GetDownloadLinksAsync(string sessionToken, string[] filePaths, int expiration, string restrictedIP) {
            this.GetDownloadLinksAsync(sessionToken, filePaths, expiration, restrictedIP, null);
        }
        
        /// <remarks/>
        public void GetDownloadLinksAsync(string sessionToken, string[] filePaths, int expiration, string restrictedIP, object userState) {
            if ((this.GetDownloadLinksOperationCompleted == null)) {
                this.GetDownloadLinksOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDownloadLinksOperationCompleted);
            }
            this.InvokeAsync("GetDownloadLinks", new object[] {
                        sessionToken,
                        filePaths,
                        expiration,
                        restrictedIP}, this.GetDownloadLinksOperationCompleted, userState);
        }
        
        private void OnGetDownloadLinksOperationCompleted(object arg) {
            if ((this.GetDownloadLinksCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDownloadLinksCompleted(this, new GetDownloadLinksCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/SearchFileSystem", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public SearchResults SearchFileSystem(string sessionToken, string username, string searchTerm, string fileType, long minFileSize, long maxFileSize, System.DateTime minCreatedDate, System.DateTime maxCreatedDate, int maxResults) {
            object[] results = this.Invoke("SearchFileSystem", new object[] {
                        sessionToken,
                        username,
                        searchTerm,
                        fileType,
                        minFileSize,
                        maxFileSize,
                        minCreatedDate,
                        maxCreatedDate,
                        maxResults});
            return ((SearchResults)(results[0]));
        }
        
        /// <remarks/>
        public void SearchFileSystemAsync(string sessionToken, string username, string searchTerm, string fileType, long minFileSize, long maxFileSize, System.DateTime minCreatedDate, System.DateTime maxCreatedDate, int maxResults) {
            this.SearchFileSystemAsync(sessionToken, username, searchTerm, fileType, minFileSize, maxFileSize, minCreatedDate, maxCreatedDate, maxResults, null);
        }
        
        /// <remarks/>
        public void SearchFileSystemAsync(string sessionToken, string username, string searchTerm, string fileType, long minFileSize, long maxFileSize, System.DateTime minCreatedDate, System.DateTime maxCreatedDate, int maxResults, object userState) {
            if ((this.SearchFileSystemOperationCompleted == null)) {
                this.SearchFileSystemOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSearchFileSystemOperationCompleted);
            }
            this.InvokeAsync("SearchFileSystem", new object[] {
                        sessionToken,
                        username,
                        searchTerm,
                        fileType,
                        minFileSize,
                        maxFileSize,
                        minCreatedDate,
                        maxCreatedDate,
                        maxResults}, this.SearchFileSystemOperationCompleted, userState);
        }
        
        private void OnSearchFileSystemOperationCompleted(object arg) {
            if ((this.SearchFileSystemCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SearchFileSystemCompleted(this, new SearchFileSystemCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/IMFS/Sideload", RequestNamespace="http://services.brasavex.com/ws/IMFS", ResponseNamespace="http://services.brasavex.com/ws/IMFS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Sideload(string sessionToken, string targetURL, string destFilePath, string callbackURL) {
            this.Invoke("Sideload", new object[] {
                        sessionToken,
                        targetURL,
                        destFilePath,
                        callbackURL});
        }
        
        /// <remarks/>
        public void SideloadAsync(string sessionToken, string targetURL, string destFilePath, string callbackURL) {
            this.SideloadAsync(sessionToken, targetURL, destFilePath, callbackURL, null);
        }
        
        /// <remarks/>
        public void SideloadAsync(string sessionToken, string targetURL, string destFilePath, string callbackURL, object userState) {
            if ((this.SideloadOperationCompleted == null)) {
                this.SideloadOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSideloadOperationCompleted);
            }
            this.InvokeAsync("Sideload", new object[] {
                        sessionToken,
                        targetURL,
                        destFilePath,
                        callbackURL}, this.SideloadOperationCompleted, userState);
        }
        
        private void OnSideloadOperationCompleted(object arg) {
            if ((this.SideloadCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SideloadCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}

#pragma warning restore 1591

namespace CyviVia.ManagementSuite.PatchBiz.CloudReputationService {
    

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileIdentifier", Namespace="http://schemas.datacontract.org/2004/07/WCFServiceWebRole")]
    public partial struct FileIdentifier : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Authenticode_CounterSignerNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Authenticode_CounterSignerRDNField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> Authenticode_CounterSignerTimestampField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<bool> Authenticode_SignedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Authenticode_SignerNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Authenticode_SignerRDNField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> Authenticode_TimestampField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<long> FilePassField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<long> FileSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] MD5Field;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] SHA1Field;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] SHA256Field;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Version_CompanyNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Version_FileDescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<int> Version_FileTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Version_FileVersionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Version_ProductNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Version_ProductVersionField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Authenticode_CounterSignerName {
            get {
                return this.Authenticode_CounterSignerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Authenticode_CounterSignerNameField, value) != true)) {
                    this.Authenticode_CounterSignerNameField = value;
                    this.RaisePropertyChanged("Authenticode_CounterSignerName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Authenticode_CounterSignerRDN {
            get {
                return this.Authenticode_CounterSignerRDNField;
            }
            set {
                if ((object.ReferenceEquals(this.Authenticode_CounterSignerRDNField, value) != true)) {
                    this.Authenticode_CounterSignerRDNField = value;
                    this.RaisePropertyChanged("Authenticode_CounterSignerRDN");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> Authenticode_CounterSignerTimestamp {
            get {
                return this.Authenticode_CounterSignerTimestampField;
            }
            set {
                if ((this.Authenticode_CounterSignerTimestampField.Equals(value) != true)) {
                    this.Authenticode_CounterSignerTimestampField = value;
                    this.RaisePropertyChanged("Authenticode_CounterSignerTimestamp");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> Authenticode_Signed {
            get {
                return this.Authenticode_SignedField;
            }
            set {
                if ((this.Authenticode_SignedField.Equals(value) != true)) {
                    this.Authenticode_SignedField = value;
                    this.RaisePropertyChanged("Authenticode_Signed");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Authenticode_SignerName {
            get {
                return this.Authenticode_SignerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Authenticode_SignerNameField, value) != true)) {
                    this.Authenticode_SignerNameField = value;
                    this.RaisePropertyChanged("Authenticode_SignerName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Authenticode_SignerRDN {
            get {
                return this.Authenticode_SignerRDNField;
            }
            set {
                if ((object.ReferenceEquals(this.Authenticode_SignerRDNField, value) != true)) {
                    this.Authenticode_SignerRDNField = value;
                    this.RaisePropertyChanged("Authenticode_SignerRDN");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> Authenticode_Timestamp {
            get {
                return this.Authenticode_TimestampField;
            }
            set {
                if ((this.Authenticode_TimestampField.Equals(value) != true)) {
                    this.Authenticode_TimestampField = value;
                    this.RaisePropertyChanged("Authenticode_Timestamp");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileName {
            get {
                return this.FileNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FileNameField, value) != true)) {
                    this.FileNameField = value;
                    this.RaisePropertyChanged("FileName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<long> FilePass {
            get {
                return this.FilePassField;
            }
            set {
                if ((this.FilePassField.Equals(value) != true)) {
                    this.FilePassField = value;
                    this.RaisePropertyChanged("FilePass");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<long> FileSize {
            get {
                return this.FileSizeField;
            }
            set {
                if ((this.FileSizeField.Equals(value) != true)) {
                    this.FileSizeField = value;
                    this.RaisePropertyChanged("FileSize");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] MD5 {
            get {
                return this.MD5Field;
            }
            set {
                if ((object.ReferenceEquals(this.MD5Field, value) != true)) {
                    this.MD5Field = value;
                    this.RaisePropertyChanged("MD5");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] SHA1 {
            get {
                return this.SHA1Field;
            }
            set {
                if ((object.ReferenceEquals(this.SHA1Field, value) != true)) {
                    this.SHA1Field = value;
                    this.RaisePropertyChanged("SHA1");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] SHA256 {
            get {
                return this.SHA256Field;
            }
            set {
                if ((object.ReferenceEquals(this.SHA256Field, value) != true)) {
                    this.SHA256Field = value;
                    this.RaisePropertyChanged("SHA256");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version_CompanyName {
            get {
                return this.Version_CompanyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Version_CompanyNameField, value) != true)) {
                    this.Version_CompanyNameField = value;
                    this.RaisePropertyChanged("Version_CompanyName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version_FileDescription {
            get {
                return this.Version_FileDescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.Version_FileDescriptionField, value) != true)) {
                    this.Version_FileDescriptionField = value;
                    this.RaisePropertyChanged("Version_FileDescription");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> Version_FileType {
            get {
                return this.Version_FileTypeField;
            }
            set {
                if ((this.Version_FileTypeField.Equals(value) != true)) {
                    this.Version_FileTypeField = value;
                    this.RaisePropertyChanged("Version_FileType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version_FileVersion {
            get {
                return this.Version_FileVersionField;
            }
            set {
                if ((object.ReferenceEquals(this.Version_FileVersionField, value) != true)) {
                    this.Version_FileVersionField = value;
                    this.RaisePropertyChanged("Version_FileVersion");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version_ProductName {
            get {
                return this.Version_ProductNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Version_ProductNameField, value) != true)) {
                    this.Version_ProductNameField = value;
                    this.RaisePropertyChanged("Version_ProductName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version_ProductVersion {
            get {
                return this.Version_ProductVersionField;
            }
            set {
                if ((object.ReferenceEquals(this.Version_ProductVersionField, value) != true)) {
                    this.Version_ProductVersionField = value;
                    this.RaisePropertyChanged("Version_ProductVersion");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileTrust", Namespace="http://schemas.datacontract.org/2004/07/WCFServiceWebRole")]
    public partial struct FileTrust : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CommentsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<long> FilePassField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<int> TrustValueField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Comments {
            get {
                return this.CommentsField;
            }
            set {
                if ((object.ReferenceEquals(this.CommentsField, value) != true)) {
                    this.CommentsField = value;
                    this.RaisePropertyChanged("Comments");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<long> FilePass {
            get {
                return this.FilePassField;
            }
            set {
                if ((this.FilePassField.Equals(value) != true)) {
                    this.FilePassField = value;
                    this.RaisePropertyChanged("FilePass");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> TrustValue {
            get {
                return this.TrustValueField;
            }
            set {
                if ((this.TrustValueField.Equals(value) != true)) {
                    this.TrustValueField = value;
                    this.RaisePropertyChanged("TrustValue");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="HashTrust", Namespace="http://schemas.datacontract.org/2004/07/WCFServiceWebRole")]
    public partial struct HashTrust : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] SHA1HashField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TrustValueField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] SHA1Hash {
            get {
                return this.SHA1HashField;
            }
            set {
                if ((object.ReferenceEquals(this.SHA1HashField, value) != true)) {
                    this.SHA1HashField = value;
                    this.RaisePropertyChanged("SHA1Hash");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TrustValue {
            get {
                return this.TrustValueField;
            }
            set {
                if ((this.TrustValueField.Equals(value) != true)) {
                    this.TrustValueField = value;
                    this.RaisePropertyChanged("TrustValue");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

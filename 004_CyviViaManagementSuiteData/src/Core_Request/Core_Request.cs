namespace CyviVia.ManagementSuite.Data.Core_Request {
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void RequestGoogleAndroidEnrollmentTokenCompletedEventHandler(object sender, RequestGoogleAndroidEnrollmentTokenCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void SaveGoogleAndroidCredentialsCompletedEventHandler(object sender, SaveGoogleAndroidCredentialsCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateAllGoogleAndroidCredentialsCompletedEventHandler(object sender, ValidateAllGoogleAndroidCredentialsCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateGoogleAndroidCredentialsByIdCompletedEventHandler(object sender, ValidateGoogleAndroidCredentialsByIdCompletedEventArgs e);
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateGoogleAndroidCredentialsCompletedEventHandler(object sender, ValidateGoogleAndroidCredentialsCompletedEventArgs e);
}

namespace PriviLia {
    /// <summary>
    ///   Uma classe de recurso fortemente tipado, para pesquisar cadeias de caracteres localizadas etc.
    /// </summary>
    // Essa classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente
    // com a opção /str, ou recrie o projeto do VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        /// <summary>
        ///   Retorna a instância de ResourceManager armazenada em cache usada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PriviLia.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   pesquisas de recursos usando essa classe de recurso fortemente tipado.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ACCEPT_BUTTON {
            get {
                return ResourceManager.GetString("ACCEPT_BUTTON", resourceCulture);
            }
        }
        
        internal static string SIGN_BUTTON {
            get {
                return ResourceManager.GetString("SIGN_BUTTON", resourceCulture);
            }
        }
        
        internal static string ACCEPT_AND_CLOSE_BUTTON {
            get {
                return ResourceManager.GetString("ACCEPT_AND_CLOSE_BUTTON", resourceCulture);
            }
        }
        
        internal static string AUTHENTICATE_TITLE {
            get {
                return ResourceManager.GetString("AUTHENTICATE_TITLE", resourceCulture);
            }
        }
        
        internal static string AUTHENTICATION_ALLOWED {
            get {
                return ResourceManager.GetString("AUTHENTICATION_ALLOWED", resourceCulture);
            }
        }
        
        internal static string AUTHENTICATION_DENIED {
            get {
                return ResourceManager.GetString("AUTHENTICATION_DENIED", resourceCulture);
            }
        }
        
        internal static string DEEPLINK_AUTHENTICATION_ALLOWED {
            get {
                return ResourceManager.GetString("DEEPLINK_AUTHENTICATION_ALLOWED", resourceCulture);
            }
        }
        
        internal static string DEEPLINK_AUTHENTICATION_DENIED {
            get {
                return ResourceManager.GetString("DEEPLINK_AUTHENTICATION_DENIED", resourceCulture);
            }
        }
        
        internal static string CAMERA_PERMISSION_MESSAGE {
            get {
                return ResourceManager.GetString("CAMERA_PERMISSION_MESSAGE", resourceCulture);
            }
        }
        
        internal static string CANCEL_BUTTON {
            get {
                return ResourceManager.GetString("CANCEL_BUTTON", resourceCulture);
            }
        }
        
        internal static string CHANGE_PIN_BUTTON {
            get {
                return ResourceManager.GetString("CHANGE_PIN_BUTTON", resourceCulture);
            }
        }
        
        internal static string CREATE_PIN_BUTTON {
            get {
                return ResourceManager.GetString("CREATE_PIN_BUTTON", resourceCulture);
            }
        }
        
        internal static string DELETE_BUTTON {
            get {
                return ResourceManager.GetString("DELETE_BUTTON", resourceCulture);
            }
        }

        internal static string DELETE_TOKEN_CONFIRMATION {
            get {
                return ResourceManager.GetString("DELETE_TOKEN_CONFIRMATION", resourceCulture);
            }
        }
        
        internal static string DENY_BUTTON {
            get {
                return ResourceManager.GetString("DENY_BUTTON", resourceCulture);
            }
        }

        internal static string REVOKE_BUTTON {
            get {
                return ResourceManager.GetString("REVOKE_BUTTON", resourceCulture);
            }
        }
        
        internal static string DENY_AND_CLOSE_BUTTON {
            get {
                return ResourceManager.GetString("DENY_AND_CLOSE_BUTTON", resourceCulture);
            }
        }
        
        internal static string ENTER_PASSWORD_MESSAGE {
            get {
                return ResourceManager.GetString("ENTER_PASSWORD_MESSAGE", resourceCulture);
            }
        }
        
        internal static string ERROR_CONNECTION_FAILURE {
            get {
                return ResourceManager.GetString("ERROR_CONNECTION_FAILURE", resourceCulture);
            }
        }
        
        internal static string ERROR_EXCEEDED_MAXIMUM_ATTEMPTS {
            get {
                return ResourceManager.GetString("ERROR_EXCEEDED_MAXIMUM_ATTEMPTS", resourceCulture);
            }
        }
        
        internal static string ERROR_FCM_TOKEN_RETRIEVAL {
            get {
                return ResourceManager.GetString("ERROR_FCM_TOKEN_RETRIEVAL", resourceCulture);
            }
        }
        
        internal static string ERROR_NO_TOKENS {
            get {
                return ResourceManager.GetString("ERROR_NO_TOKENS", resourceCulture);
            }
        }
        
        internal static string ERROR_PIN_DIFFERENT {
            get {
                return ResourceManager.GetString("ERROR_PIN_DIFFERENT", resourceCulture);
            }
        }
        
        internal static string ERROR_TITLE {
            get {
                return ResourceManager.GetString("ERROR_TITLE", resourceCulture);
            }
        }
        
        internal static string WARN_TITLE {
            get {
                return ResourceManager.GetString("WARN_TITLE", resourceCulture);
            }
        }
        
        internal static string ERROR_FORBIDDEN_REGISTER {
            get {
                return ResourceManager.GetString("ERROR_FORBIDDEN_REGISTER", resourceCulture);
            }
        }
        
        internal static string ERROR_WRONG_PIN {
            get {
                return ResourceManager.GetString("ERROR_WRONG_PIN", resourceCulture);
            }
        }
        
        internal static string FAQ_TITLE {
            get {
                return ResourceManager.GetString("FAQ_TITLE", resourceCulture);
            }
        }
        
        internal static string FCM_TOKEN_RETRIEVE_ERROR {
            get {
                return ResourceManager.GetString("FCM_TOKEN_RETRIEVE_ERROR", resourceCulture);
            }
        }
        
        internal static string MSG_AUTH {
            get {
                return ResourceManager.GetString("MSG_AUTH", resourceCulture);
            }
        }
        
        internal static string MSG_CONFIRM_PIN {
            get {
                return ResourceManager.GetString("MSG_CONFIRM_PIN", resourceCulture);
            }
        }
        
        internal static string MSG_ENTER_PASSWORD {
            get {
                return ResourceManager.GetString("MSG_ENTER_PASSWORD", resourceCulture);
            }
        }
        
        internal static string MSG_OK {
            get {
                return ResourceManager.GetString("MSG_OK", resourceCulture);
            }
        }
        
        internal static string MSG_PIN_AUTH {
            get {
                return ResourceManager.GetString("MSG_PIN_AUTH", resourceCulture);
            }
        }
        
        internal static string MSG_PIN_DESIRED {
            get {
                return ResourceManager.GetString("MSG_PIN_DESIRED", resourceCulture);
            }
        }

        internal static string MSG_PIN_EDIT {
            get {
                return ResourceManager.GetString("MSG_PIN_EDIT", resourceCulture);
            }
        }
        
        internal static string MSG_PIN_ENTER {
            get {
                return ResourceManager.GetString("MSG_PIN_ENTER", resourceCulture);
            }
        }
        
        internal static string MSG_PIN_SETUP {
            get {
                return ResourceManager.GetString("MSG_PIN_SETUP", resourceCulture);
            }
        }
        
        internal static string MSG_PIN_SET_SUCCESS {
            get {
                return ResourceManager.GetString("MSG_PIN_SET_SUCCESS", resourceCulture);
            }
        }
        
        internal static string MSG_USE_PIN {
            get {
                return ResourceManager.GetString("MSG_USE_PIN", resourceCulture);
            }
        }
        
        internal static string PASSWORD_PLACEHOLDER {
            get {
                return ResourceManager.GetString("PASSWORD_PLACEHOLDER", resourceCulture);
            }
        }
        
        internal static string READ_QR_REGISTER {
            get {
                return ResourceManager.GetString("READ_QR_REGISTER", resourceCulture);
            }
        }
        
        internal static string READ_QR_REGISTER_1 {
            get {
                return ResourceManager.GetString("READ_QR_REGISTER_1", resourceCulture);
            }
        }
        
        internal static string READ_QR_REGISTER_2 {
            get {
                return ResourceManager.GetString("READ_QR_REGISTER_2", resourceCulture);
            }
        }
        
        internal static string READ_QR_REGISTER_3 {
            get {
                return ResourceManager.GetString("READ_QR_REGISTER_3", resourceCulture);
            }
        }
        
        internal static string LOGIN_TITLE {
            get {
                return ResourceManager.GetString("LOGIN_TITLE", resourceCulture);
            }
        }
        
        internal static string READ_QR_LOGIN {
            get {
                return ResourceManager.GetString("READ_QR_LOGIN", resourceCulture);
            }
        }
        
        internal static string REGISTERED_TOKENS_TITLE {
            get {
                return ResourceManager.GetString("REGISTERED_TOKENS_TITLE", resourceCulture);
            }
        }
        
        internal static string REGISTER_TITLE {
            get {
                return ResourceManager.GetString("REGISTER_TITLE", resourceCulture);
            }
        }
        
        internal static string REGISTER_BUTTON {
            get {
                return ResourceManager.GetString("REGISTER_BUTTON", resourceCulture);
            }
        }
        
        internal static string REGISTERING_LABEL_1 {
            get {
                return ResourceManager.GetString("REGISTERING_LABEL_1", resourceCulture);
            }
        }
        
        internal static string REGISTERING_LABEL_2 {
            get {
                return ResourceManager.GetString("REGISTERING_LABEL_2", resourceCulture);
            }
        }
        
        internal static string SCAN_FINGER_MESSAGE {
            get {
                return ResourceManager.GetString("SCAN_FINGER_MESSAGE", resourceCulture);
            }
        }
        
        internal static string SCAN_QR_CODE_BUTTON {
            get {
                return ResourceManager.GetString("SCAN_QR_CODE_BUTTON", resourceCulture);
            }
        }
        
        internal static string SERVER_URL_ADDRESS_PLACEHOLDER {
            get {
                return ResourceManager.GetString("SERVER_URL_ADDRESS_PLACEHOLDER", resourceCulture);
            }
        }
        
        internal static string SETTINGS_TITLE {
            get {
                return ResourceManager.GetString("SETTINGS_TITLE", resourceCulture);
            }
        }
        
        internal static string ABOUT_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_TITLE", resourceCulture);
            }
        }
        
        internal static string SUCCESS_TITLE {
            get {
                return ResourceManager.GetString("SUCCESS_TITLE", resourceCulture);
            }
        }
        
        internal static string TOKENS_TITLE {
            get {
                return ResourceManager.GetString("TOKENS_TITLE", resourceCulture);
            }
        }
        
        internal static string TOKEN_REGISTERED_SUCCESFULLY_MESSAGE {
            get {
                return ResourceManager.GetString("TOKEN_REGISTERED_SUCCESFULLY_MESSAGE", resourceCulture);
            }
        }
        
        internal static string ABOUT_NAME_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_NAME_TITLE", resourceCulture);
            }
        }
        
        internal static string ABOUT_VENDOR_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_VENDOR_TITLE", resourceCulture);
            }
        }
        
        internal static string ABOUT_VERSION_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_VERSION_TITLE", resourceCulture);
            }
        }
        
        internal static string USERNAME_PLACEHOLDER {
            get {
                return ResourceManager.GetString("USERNAME_PLACEHOLDER", resourceCulture);
            }
        }
        
        internal static string ERROR_UNEXPECTED {
            get {
                return ResourceManager.GetString("ERROR_UNEXPECTED", resourceCulture);
            }
        }
        
        internal static string ERROR_INVALID_QRCODE {
            get {
                return ResourceManager.GetString("ERROR_INVALID_QRCODE", resourceCulture);
            }
        }
        
        internal static string NOTIFICATIONS_TITLE {
            get {
                return ResourceManager.GetString("NOTIFICATIONS_TITLE", resourceCulture);
            }
        }
        
        internal static string ERROR_SERVER_CONNECTION_FAILURE {
            get {
                return ResourceManager.GetString("ERROR_SERVER_CONNECTION_FAILURE", resourceCulture);
            }
        }
        
        internal static string ERROR_NO_MATCHING_SIGNATURE {
            get {
                return ResourceManager.GetString("ERROR_NO_MATCHING_SIGNATURE", resourceCulture);
            }
        }
        
        internal static string ABOUT_NO_REGISTERED_INSTANCES_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_NO_REGISTERED_INSTANCES_TITLE", resourceCulture);
            }
        }
        
        internal static string ABOUT_REGISTERED_INSTANCES_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_REGISTERED_INSTANCES_TITLE", resourceCulture);
            }
        }
        
        internal static string REGISTERED_INSTANCES_TITLE {
            get {
                return ResourceManager.GetString("REGISTERED_INSTANCES_TITLE", resourceCulture);
            }
        }
        
        internal static string LEGEND_NO_REGISTERED_LICENSES {
            get {
                return ResourceManager.GetString("LEGEND_NO_REGISTERED_LICENSES", resourceCulture);
            }
        }
        
        internal static string LEGEND_REGISTERED_LICENSES {
            get {
                return ResourceManager.GetString("LEGEND_REGISTERED_LICENSES", resourceCulture);
            }
        }
        
        internal static string LEGEND_REGISTERED_LICENSE {
            get {
                return ResourceManager.GetString("LEGEND_REGISTERED_LICENSE", resourceCulture);
            }
        }
        
        internal static string ERROR_TOKEN_ALREADY_REGISTERED {
            get {
                return ResourceManager.GetString("ERROR_TOKEN_ALREADY_REGISTERED", resourceCulture);
            }
        }
        
        internal static string ERROR_INVALID_ENTRY_POINT {
            get {
                return ResourceManager.GetString("ERROR_INVALID_ENTRY_POINT", resourceCulture);
            }
        }
        
        internal static string TOKENS_REGISTERED_SUCCESFULLY_MESSAGE {
            get {
                return ResourceManager.GetString("TOKENS_REGISTERED_SUCCESFULLY_MESSAGE", resourceCulture);
            }
        }
        
        internal static string ERROR_PIN_TRIVIAL {
            get {
                return ResourceManager.GetString("ERROR_PIN_TRIVIAL", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_ACCEPTED {
            get {
                return ResourceManager.GetString("TRANSACTION_ACCEPTED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_DENIED {
            get {
                return ResourceManager.GetString("TRANSACTION_DENIED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_TITLE {
            get {
                return ResourceManager.GetString("TRANSACTION_TITLE", resourceCulture);
            }
        }
        
        internal static string NO_PENDING_TRANSACTIONS_FOUND {
            get {
                return ResourceManager.GetString("NO_PENDING_TRANSACTIONS_FOUND", resourceCulture);
            }
        }
        
        internal static string ERROR_SIGN_FAILED {
            get {
                return ResourceManager.GetString("ERROR_SIGN_FAILED", resourceCulture);
            }
        }
        
        internal static string FCM_TOKEN_RESET_CONFIRMATION {
            get {
                return ResourceManager.GetString("FCM_TOKEN_RESET_CONFIRMATION", resourceCulture);
            }
        }

        internal static string FCM_TOKEN_UPDATED_SUCCESSFULLY {
            get {
                return ResourceManager.GetString("FCM_TOKEN_UPDATED_SUCCESSFULLY", resourceCulture);
            }
        }

        internal static string CUSTOM_PIN_WARN {
            get {
                return ResourceManager.GetString("CUSTOM_PIN_WARN", resourceCulture);
            }
        }

        internal static string PIN_SET_SUCCESS_TITLE {
            get {
                return ResourceManager.GetString("PIN_SET_SUCCESS_TITLE", resourceCulture);
            }
        }
        
        internal static string ERROR_FAIL_TO_RETRIEVE_NOTIFICATIONS {
            get {
                return ResourceManager.GetString("ERROR_FAIL_TO_RETRIEVE_NOTIFICATIONS", resourceCulture);
            }
        }

        internal static string LOGIN_TO_PORTAL_LINK_LABEL {
            get {
                return ResourceManager.GetString("LOGIN_TO_PORTAL_LINK_LABEL", resourceCulture);
            }
        }

        internal static string ROOTED_DEVICE_WARNING {
            get {
                return ResourceManager.GetString("ROOTED_DEVICE_WARNING", resourceCulture);
            }
        }

        internal static string INTERNAL_PROTECTION_REQUIRED_TITLE {
            get {
                return ResourceManager.GetString("INTERNAL_PROTECTION_REQUIRED_TITLE", resourceCulture);
            }
        }
        
        internal static string INTERNAL_PROTECTION_REQUIRED_TEXT {
            get {
                return ResourceManager.GetString("INTERNAL_PROTECTION_REQUIRED_TEXT", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER01 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER01", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER02 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER02", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER03 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER03", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER04 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER04", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER05 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER05", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER06 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER06", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER07 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER07", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER08 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER08", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER09 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER09", resourceCulture);
            }
        }

        internal static string FAQ_ANSWER10 {
            get {
                return ResourceManager.GetString("FAQ_ANSWER10", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION01 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION01", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION02 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION02", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION03 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION03", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION04 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION04", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION05 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION05", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION06 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION06", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION07 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION07", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION08 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION08", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION09 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION09", resourceCulture);
            }
        }

        internal static string FAQ_QUESTION10 {
            get {
                return ResourceManager.GetString("FAQ_QUESTION10", resourceCulture);
            }
        }

        internal static string MENU_TITLE {
            get {
                return ResourceManager.GetString("MENU_TITLE", resourceCulture);
            }
        }
        
        internal static string CHALLENGE_NOT_FOUND_OR_SIGNED {
            get {
                return ResourceManager.GetString("CHALLENGE_NOT_FOUND_OR_SIGNED", resourceCulture);
            }
        }
    }
}

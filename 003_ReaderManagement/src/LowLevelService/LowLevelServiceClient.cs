namespace ReaderManagement.LowLevelService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class LowLevelServiceClient : System.ServiceModel.DuplexClientBase<LowLevelService.ILowLevelService>, LowLevelService.ILowLevelService {
        
        public LowLevelServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public LowLevelServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public LowLevelServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public LowLevelServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public LowLevelServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public int Common_Config(string sHostAddress, string sTemplate, string[] sParameter) {
            return base.Channel.Common_Config(sHostAddress, sTemplate, sParameter);
        }
        
        public int Common_Set(string sControlUnit, string sElement, string sValue) {
            return base.Channel.Common_Set(sControlUnit, sElement, sValue);
        }
        
        public string[] Common_Get(string sControlUnit, string[] sElement) {
            return base.Channel.Common_Get(sControlUnit, sElement);
        }
        
        public void Common_GetAsync(string sControlUnit, string[] sElement, object oLink) {
            base.Channel.Common_GetAsync(sControlUnit, sElement, oLink);
        }
        
        public bool Common_GetAsyncWithFilter(string sControlUnit, string[] sElement, object oLink, string sCondition) {
            return base.Channel.Common_GetAsyncWithFilter(sControlUnit, sElement, oLink, sCondition);
        }
        
        public void Common_SetMarker(string sControlUnit, int nValue) {
            base.Channel.Common_SetMarker(sControlUnit, nValue);
        }
        
        public void Common_SetUserMessage(string sControlUnit, string sText) {
            base.Channel.Common_SetUserMessage(sControlUnit, sText);
        }
        
        public bool Common_Subscribe() {
            return base.Channel.Common_Subscribe();
        }
        
        public bool Common_SubscribeFilter(string sCondition) {
            return base.Channel.Common_SubscribeFilter(sCondition);
        }
        
        public bool Common_Unsubscribe() {
            return base.Channel.Common_Unsubscribe();
        }
        
        public uint Common_Ping() {
            return base.Channel.Common_Ping();
        }
    }
}

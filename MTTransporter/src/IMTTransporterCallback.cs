using System.ServiceModel;

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public interface IMTTransporterCallback {
    
    [OperationContractAttribute(IsOneWay=true, Action="http://LorlaVik.MTTransporter/IMTTransporter/Notify")]
    void Notify(string jsonNotification);
}

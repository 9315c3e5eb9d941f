using System.ServiceModel;

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[ServiceContract(Namespace = "http://LorlaVik.MTTransporter", ConfigurationName = "IMTTransporter", CallbackContract = typeof(IMTTransporterCallback), SessionMode = SessionMode.Required)]
public interface IMTTransporter {
    
    [OperationContractAttribute(Action = "http://LorlaVik.MTTransporter/IMTTransporter/Invoke", ReplyAction="http://LorlaVik.MTTransporter/IMTTransporter/InvokeResponse")]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    bool Invoke(string jsonRequest, ref string jsonResponse);
}

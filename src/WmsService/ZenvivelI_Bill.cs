namespace BrivoVio.WmsService {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WmsService.ZenvivelI_Bill")]
    public interface ZenvivelI_Bill {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/SelectNextData", ReplyAction="http://tempuri.org/ZenvivelI_Bill/SelectNextDataResponse")]
        byte[] SelectNextData(int tableIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate1", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate1Response")]
        System.Data.DataSet ExecEspecialOperate1(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, System.Data.DataSet dsParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate2", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate2Response")]
        System.Data.DataSet ExecEspecialOperate2(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, string[] arParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate5", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate5Response")]
        System.Data.DataSet ExecEspecialOperate5(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, string[] arParameter, System.Data.DataSet dsParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate3", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate3Response")]
        byte[] ExecEspecialOperate3(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, System.Data.DataSet dsParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate4", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate4Response")]
        byte[] ExecEspecialOperate4(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, string[] arParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate6", ReplyAction="http://tempuri.org/ZenvivelI_Bill/ExecEspecialOperate6Response")]
        byte[] ExecEspecialOperate6(string connString, string sysLang, string prgmLibrary, string modulecode, string optionType, string[] arParameter, System.Data.DataSet dsParameter);
    }
}

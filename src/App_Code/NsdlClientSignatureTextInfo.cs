// One signatory line of a client's signature .txt file.
public class NsdlClientSignatureTextInfo
{
    public string DocName;
    public string CreateModify;

    public NsdlClientSignatureTextInfo(string benAccountId, string refNo, string holderIndicator, string authSignatory, string docName, string createModify)
    {
        DocName = docName;
        CreateModify = createModify;
    }
}

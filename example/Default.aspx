<%@ Page Language="C#" %>
<%@ Register Assembly="CyraTia" Namespace="CyraTia" TagPrefix="ae" %>
<%@ Register Assembly="CyraTia" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<%@ Register Assembly="CyraTia" Namespace="Microsoft.SharePoint.WebControls" TagPrefix="SharePoint" %>
<script runat="server">
    // The host's part, as SharePoint's page and web part manager would do it: the display mode
    // (?DisplayMode=Edit or Design) and the providers of the Field (?field=) and Filter Values
    // (?filter=a,b) connections.
    class FieldProvider : IWebPartField
    {
        public string Value;
        public void GetFieldValue(FieldCallback callback) { callback(Value); }
        public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }
    }

    class FilterProvider : Microsoft.SharePoint.WebPartPages.IFilterValues
    {
        public string[] Values;
        public string ParameterName { get { return "Filter Value {1}"; } }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ParameterValues { get { return Array.AsReadOnly(Values); } }
        public void SetConsumerParameters(System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.SharePoint.WebPartPages.ConsumerParameter> parameters) { }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        if (Request.QueryString["DisplayMode"] == "Edit") Manager.DisplayMode = WebPartManager.EditDisplayMode;
        if (Request.QueryString["DisplayMode"] == "Design") Manager.DisplayMode = WebPartManager.DesignDisplayMode;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        ClientScript.GetPostBackEventReference(this, "");
        if (Request.QueryString["field"] != null)
            QuickForm.SetConnectionInterface(new FieldProvider { Value = Request.QueryString["field"] });
        if (Request.QueryString["filter"] != null)
            QuickForm.SetConsumerFilterConnection(new FilterProvider { Values = Request.QueryString["filter"].Split(',') });
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Request form</title>
    <script type="text/javascript">
        // Stand-in for SharePoint's client dialog script: the dialog's html is put on the page.
        var SP = { UI: { $create_DialogOptions: function () { return {}; },
            ModalDialog: { showModalDialog: function (o) { var d = document.getElementById('AEdialog'); d.innerHTML = '<h3>' + o.title + '</h3>'; d.appendChild(o.html); } } },
            SOD: { executeFunc: function (file, name, callback) { if (callback) callback(); } } };
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <SharePoint:FormDigest runat="server" />
        <wp:WebPartManager ID="Manager" runat="server" />
        <ae:RalsaNex ID="QuickForm" runat="server"
            FieldTemplate="Your Name*;t;Title¬E-Mail*;t;Email¬[Details];x;Title¬Comments;m;Comments¬Amount;t;Amount¬Due Date;p;Due¬Category*;d;Category;Hardware,Software,Other¬Options;c;Options;Urgent,Confidential,Follow-up¬Priority;r;Priority;Low,Normal,High¬Department;l;Department;Departments,Title¬Owner;a;Owner¬Status;h;Status;New¬Page;s;Page;{url}¬Channel;z;Source;Web form¬Attachment;u;Title¬Code*;v;Title"
            Options="formHeader=&lt;h2&gt;Request form&lt;/h2&gt;"
            SendTo="team@example.com"
            SentBy="forms@example.com"
            Subject="New request from {Your Name}"
            TargetList="Requests"
            MessageSent="Thank you {Your Name}, your request {id} was saved."
            EditButton="true" />
        <div id="AEdialog"></div>
    </form>
</body>
</html>

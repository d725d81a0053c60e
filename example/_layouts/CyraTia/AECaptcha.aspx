<%@ Page Language="C#" %>
<script runat="server">
    // The captcha image page that the form's image URL names: draws the code it is given (?code=)
    // as an SVG picture, each character turned a little, over a few lines of noise.
    protected void Page_Load(object sender, EventArgs e)
    {
        string code = Request.QueryString["code"] ?? "";
        Random rnd = new Random();
        var svg = new System.Text.StringBuilder();
        svg.Append("<svg xmlns='http://www.w3.org/2000/svg' width='" + (code.Length * 22 + 20) + "' height='40'><rect width='100%' height='100%' fill='#eef'/>");
        for (int i = 0; i < 5; i++)
            svg.Append("<line x1='" + rnd.Next(0, 40) + "' y1='" + rnd.Next(0, 40) + "' x2='" + rnd.Next(60, code.Length * 22 + 20) + "' y2='" + rnd.Next(0, 40) + "' stroke='#99a'/>");
        for (int i = 0; i < code.Length; i++)
            svg.Append("<text x='" + (12 + i * 22) + "' y='28' font-family='monospace' font-size='24' fill='#335' transform='rotate(" + rnd.Next(-15, 15) + " " + (20 + i * 22) + " 20)'>" + HttpUtility.HtmlEncode(code[i].ToString()) + "</text>");
        svg.Append("</svg>");
        Response.ContentType = "image/svg+xml";
        Response.Write(svg.ToString());
        Response.End();
    }
</script>

<%@ Page Language="C#" Inherits="WebScrapper._default" %>
<!DOCTYPE html>
<html>
<head><title>WebScrapper</title></head>
<body>
    <form id="form1" runat="server">
        <p>The anchors, images and texts of html.aspx were read; its images are in DownloadImages/.</p>
    </form>
</body>
</html>

<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Sample page</title></head>
<body>
    <div id="divAnchors">
        <a href="http://www.example.com/first">First link</a>
        <a href="http://www.example.com/second">Second link</a>
    </div>
    <div id="divImage">
        <img src="images/one.png" alt="First image" />
        <img src="images/two.png" alt="Second image" />
    </div>
    <div class="demoText">
        <p>A paragraph of demoText.</p>
        <p>Another paragraph of demoText.</p>
    </div>
    <div class="demoText1">
        <p>A paragraph of demoText1.</p>
    </div>
    <div class="demoText2">
        <p>A paragraph of demoText2.</p>
    </div>
</body>
</html>

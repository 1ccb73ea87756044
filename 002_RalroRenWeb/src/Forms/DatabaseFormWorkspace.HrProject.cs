namespace RalroRen.Web.Forms;

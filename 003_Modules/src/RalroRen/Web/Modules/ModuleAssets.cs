namespace RalroRen.Web.Modules;public enum ModuleAssetKind:byte{Pascal=1,Xml=2}

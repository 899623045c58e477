namespace U.Program {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public Resources() {
        }
        
        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("U.Program.Resource", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   使用此强类型资源类，为所有资源查找
        ///   重写当前线程的 CurrentUICulture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            set {
                resourceCulture = value;
            }
        }


        private static System.Collections.Generic.Dictionary<string, object> resourceDict = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>
        /// 查找类似 千寻	Data
        ///华为	Hisuite
        ///点心	Datacontrol
        ///酷派	Coolpadsuite
        ///联想	Lenovobackup
        ///中兴	Zte
        ///三星	Sams
        ///Sanxing	Sams
        ///Samxing	Sams
        ///小米	Xiaomi
        ///Xiaomi	Xiaomi
        ///广东	Gdl
        ///Gdl	Gdl
        ///魅族	Flymeadb
        ///Flymeadb	Flymeadb
        ///Lg	Lg
        ///诺基亚	Nokia
        ///黑莓	Blackberry
        ///Htc	Htc
        ///HTC	Htc
        ///港台	TraditionalCharactersecs
        ///多看	duokan
        ///统一	unis
        ///天语	geeksphone
        ///OPPO	oppo
        ///四核	ztitqq
        ///百合	gionee
        ///美图	meitu
        ///TCL	tcl
        ///振华	cherry
        ///酷音	ttway
        ///夏新	amoi
        ///创维	coocaa
        ///铼君	lajun
        ///华锐	hurray
        ///Walton	walton
        ///WALTON	walton
        ///Winmax	winmax
        ///微美嘉	surge
        ///EBEST	EBEST
        ///雷拍	wisethink
        ///Suda	suda
        ///迪比特	dbtel
        ///中国电信	telecom
        ///唯文	vvworld
        ///华研	huayan
        ///华版	vvwatch
        ///美尔乐	melerig
        ///恒佳通	hjt
        ///创邦	cameron
        ///金立	Jinli
        ///HONESTY&amp;*	米斯泰Mist* 的本地化字符串。
        /// </summary>
        public static string brand {
            get {
                if (!resourceDict.ContainsKey("brand"))
                    resourceDict.Add("brand", ResourceManager.GetObject("brand", resourceCulture));
                return (string)resourceDict["brand"];
            }
        }
        
        /// <summary>
        /// 查找类似 System.Drawing.Bitmap 的 System.Drawing.Bitmap 类型的本地化资源。
        /// </summary>
        public static System.Drawing.Bitmap NotPic {
            get {
                if (!resourceDict.ContainsKey("NotPic"))
                    resourceDict.Add("NotPic", ResourceManager.GetObject("NotPic", resourceCulture));
                return ((System.Drawing.Bitmap)(resourceDict["NotPic"]));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace MediaIndex
{
	class Scanner
	{
		static void Main()
		{
			//プラグイン一覧
			var plugins = GetPlugins();

			//選択中のスキャナープラグイン
			dynamic plugin = null;

			while (true)
			{
				try
				{
					//読み取り
					var cmd = Read().Split('\u0001');
					
					//返答
					string res = "";

					// Before a select, plugin is null, so the dynamic call throws and is answered
					// as an error. Only get desc and get length set a value, and an empty value is
					// sent as a plain ok.
					switch (cmd[0])
					{
						case "exit": return;
						case "select": plugin = SelectPlugin(plugins, cmd[1]); break;
						case "open": plugin.Open(cmd[1]); break;
						case "get desc": res = plugin.GetDesc() ?? ""; break;
						case "get length": res = plugin.GetLength().ToString(); break;
						case "get thumb": GetThumb(plugin, cmd); break;
						case "close": if (plugin != null) { plugin.Close(); plugin = null; } break;
						default: throw new Exception("コマンドが間違っています。" + cmd[0]);
					}

					//返答
					Write("ok" + (res == "" ? res : "\u0001" + res));

				}
				catch (Exception ex)
				{
					//エラー
					Write("error\u0001" + ex.Message);
				}
			}
		}


		//データを出力します
		static void Write(string res)
		{
			byte[] data = Encoding.UTF8.GetBytes(res + '\0');
			var st = Console.OpenStandardOutput();
			st.Write(data, 0, data.Length);
			st.Flush();
		}

		//データを取得します
		static string Read()
		{
			var st = Console.OpenStandardInput();
			var data = new MemoryStream();
			while (true)
			{
				// A zero byte ends the message, and -1 means standard input was closed.
				int val = st.ReadByte();
				if (val == 0) break;
				if (val == -1)
				{
					//標準入力が閉じられた (親プロセスが終わった) ので終了する
					Environment.Exit(0);
				}
				data.WriteByte((byte)val);
			}
			return Encoding.UTF8.GetString(data.ToArray());
		}

		//サムネイルを取得します
		static void GetThumb(dynamic plugin, string[] cmd)
		{
			string path = cmd[1];
			// For get thumb, x.mp4, 160, 120, 4, 3, 80, this gives 160 by 120 with 4 columns, 3
			// rows and quality 80. A missing or non-numeric field throws and is answered as an
			// error.
			int width = int.Parse(cmd[2]);
			int height = int.Parse(cmd[3]);
			int col = int.Parse(cmd[4]);
			int row = int.Parse(cmd[5]);
			int quality = int.Parse(cmd[6]);
			plugin.GetThumb(path, width, height, col, row, quality);
		}

		//スキャナープラグインを選択します
		static dynamic SelectPlugin(List<dynamic> plugins, string name)
		{
			foreach (var plugin in plugins)
			{
				// The first plugin whose Name equals the given name is the one chosen.
				if (plugin.Name == name) return plugin;
			}
			throw new Exception("スキャナーが見つかりません。");
		}

		//スキャナープラグイン一覧を取得します
		static List<dynamic> GetPlugins()
		{
			var plugins = new List<dynamic>();
			foreach (var path in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "*.Scanner.dll"))
			{
				var asm = Assembly.LoadFrom(path);
				foreach (var type in asm.GetTypes())
				{
					if (type.IsClass && type.IsPublic && !type.IsAbstract && !type.IsInterface)
					{
						// A type that lacks the interface or whose constructor throws is skipped
						// without notice.
						try
						{
							//スキャナーインターフェイスの型をチェック
							if (type.GetInterface("MediaIndex.IScanner") == null) continue;

							//インスタンスを作成
							dynamic inst = Activator.CreateInstance(type);
							plugins.Add(inst);
						}
						catch
						{
						}
					}
				}
			}
			return plugins;
		}
	}
}

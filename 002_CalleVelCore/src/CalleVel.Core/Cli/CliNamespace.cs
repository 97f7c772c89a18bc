// 命令行入口的命名空间（功能门自测一半文件引用它）；本库暂无命令行类型。
namespace CalleVel.Cli { }

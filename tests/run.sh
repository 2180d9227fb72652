#!/usr/bin/env bash
# 构建并运行全部测试：先起本机的 SSH 跳板机（MES 的 SSH跳板 测试用），编译 pty 的控制线补丁
# （串口测试用，见 stubs/ptyshim.c），再在 Xvfb 下经 mono 跑 net48 的 xunit 测试。
set -e
cd "$(dirname "$0")/.."
bash stubs/jumphost.sh start
mkdir -p stubs/bin
cc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptyshim.so" xvfb-run -a dotnet test tests

@echo off
rem Fenvanor Backups - instala e inicia o servico Windows LanveDex a partir desta pasta.
rem Executar como Administrador (o Setup e o Tray "Instalar servico" pedem UAC).
setlocal
set "EXE=%~dp0LanveDex.Service.exe"
if not exist "%EXE%" (
  echo LanveDex.Service.exe nao encontrado em %~dp0
  exit /b 1
)
sc stop LanveDex >nul 2>&1
sc delete LanveDex >nul 2>&1
sc create LanveDex binPath= "%EXE%" start= auto DisplayName= "Fenvanor Backups Agent"
if errorlevel 1 exit /b 1
sc description LanveDex "Fenvanor Backups - heartbeat e sync (BRITENO)"
sc start LanveDex
exit /b %errorlevel%

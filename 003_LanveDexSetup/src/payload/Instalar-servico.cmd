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
rem Espera ate o servico parar (ou nao existir) antes de o apagar e criar de novo.
set /a N=0
:waitstop
sc query LanveDex >nul 2>&1 || goto stopped
sc query LanveDex | find "STOPPED" >nul && goto stopped
set /a N+=1
if %N% gtr 45 (
  echo Servico LanveDex nao parou a tempo
  exit /b 1
)
timeout /t 2 /nobreak >nul
goto waitstop
:stopped
sc delete LanveDex >nul 2>&1
sc create LanveDex binPath= "%EXE%" start= auto DisplayName= "Fenvanor Backups Agent"
if errorlevel 1 exit /b 1
sc description LanveDex "Fenvanor Backups - heartbeat e sync (BRITENO)"
sc start LanveDex
exit /b %errorlevel%

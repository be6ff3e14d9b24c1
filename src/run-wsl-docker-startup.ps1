param([string]$Distro, [string]$PGUserName)

# Starts the license server's Docker stack in the WSL distro $Distro, then stays attached to its
# logs, which keeps the distro alive until the stack stops. The service feeds this script on stdin
# (-Command -), where each line runs as it is read: every statement stays on one line, and a
# failure ends the script with exit, since a throw there would only end its own line.
$compose = @('docker', 'compose', '--env-file', '/opt/license-manager/.env', '--project-directory', '/opt/license-manager', '-f', '/opt/license-manager/docker-compose.yml')
Write-Output "[PS] Starting the Docker stack in $Distro"
wsl -d $Distro -u root -e @compose up -d
if ($LASTEXITCODE -ne 0) { [Console]::Error.WriteLine("docker compose up failed with exit code $LASTEXITCODE"); exit 1 }
Write-Output 'Attaching docker logs to keep WSL alive...'
wsl -d $Distro -u root -e @compose logs -f

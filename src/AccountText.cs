/*
 * Supplies localized text for the launcher's account screens: registration, password reset, status
 * lines, client-side validation errors and the numbered server replies r1 to r12. Text is kept in
 * one static dictionary that maps a case-sensitive key to an array of translations, one slot per
 * language, built once when the class is first used. The plain T resolves a key by asking
 * LauncherText for the current language's slot and falling back to slot 0. The params overload
 * runs that same lookup and then fills {0}, {1} placeholders. Callers depend only on the key
 * strings, so renaming a key here without changing every caller makes the screen show the raw key.
 */
using System;
using System.Collections.Generic;

namespace Update
{
    // In-app translation. The launcher text is shown per the player's language setting
    // (LauncherText.Current). A key with no text for that language falls back to English.
    // Array order everywhere: 0=en 1=bg 2=vi 3=zh 4=ru 5=th 6=es 7=az 8=tl 9=pt 10=ko 11=tr
    internal static class AccountText
    {
        // Translate a key (returns the key itself if unknown, so a miss is visible).
        public static string T(string key)
        {
            // Declared ahead so that TryGetValue can do the lookup and the read in one hash probe,
            // instead of a ContainsKey call followed by a second indexer lookup.
            string[] arr;
            // W uses StringComparer.Ordinal, so keys must match exactly, including case:
            // "Title.Register" misses and comes back unchanged as "Title.Register". An unknown key
            // returns before LauncherText is consulted, so a miss costs nothing beyond the hash
            // lookup. A null key is not handled here; Dictionary.TryGetValue throws
            // ArgumentNullException for it, and that exception propagates to the caller.
            if (!W.TryGetValue(key, out arr))
                return key;
            // The language slot is recomputed on every call, with no cached copy in this class. A
            // language switch in LauncherText.Current therefore shows up on the very next T call,
            // but any text a screen has already stored keeps its old language until that screen
            // calls T again.
            int i = LauncherText.IndexOf(LauncherText.Current);
            // Three cases fall back to slot 0: a negative index, an index past the end of this
            // row, or a slot that is null or empty. For example, i = 12 on a row with twelve
            // entries gives English. Only the chosen slot is checked, not slot 0, so a row whose
            // English entry is empty would return that empty string. When a language is added, its
            // text must be appended at the same position in every row; a row left short just falls
            // back to English rather than throwing.
            if (i < 0 || i >= arr.Length || string.IsNullOrEmpty(arr[i]))
                return arr[0]; // fallback: English
            // This is reached only when i is a valid index and the entry has text. For example,
            // with the current language at index 4, T("b.back") returns "Назад", and at index 10
            // it returns "뒤로".
            return arr[i];
        }

        // Translate a key and apply String.Format with {0}, {1}... placeholders.
        public static string T(string key, params object[] args)
        {
            // Formatting runs on the already-translated text, so each language may place {0} and
            // {1} wherever its grammar needs. For example, T("r9", 3) yields "Wrong code. Tries
            // left: 3", and at index 10 "코드가 틀렸습니다. 남은 시도: 3". If string.Format fails, for
            // instance T("sent", email) with only one argument while the text also uses {1}, or a
            // null args array, the catch returns the unformatted text with its braces visible
            // instead of throwing. The catch calls T(key) a second time, so an exception raised by
            // the lookup itself inside the try, such as from a null key, is raised again by that
            // second call and is not swallowed. A call with a key and no extra arguments binds to
            // the plain overload above, so T("r9") returns "Wrong code. Tries left: {0}" with the
            // placeholder still in it.
            try { return string.Format(T(key), args); }
            catch { return T(key); }
        }

        // Translation table.
        //                       0=en 1=bg 2=vi 3=zh 4=ru 5=th 6=es 7=az 8=tl 9=pt 10=ko 11=tr
        private static readonly Dictionary<string, string[]> W =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {

            // ---- Titles & link ----
            { "title.register", new string[]{ "Create account", "Нов акаунт", "Tạo tài khoản", "创建账号", "Новый аккаунт", "สร้างบัญชี", "Crear cuenta", "Hesab yarat", "Gumawa ng account", "Criar conta", "계정 만들기", "Hesap oluştur" } },
            { "title.reset", new string[]{ "Forgotten password", "Забравена парола", "Quên mật khẩu", "找回密码", "Восстановление пароля", "ลืมรหัสผ่าน", "Recuperar contraseña", "Şifrənin bərpası", "Nakalimutang password", "Recuperar senha", "비밀번호 찾기", "Şifre sıfırlama" } },
            { "link.forgot", new string[]{ "Forgot password?", "Забравена парола?", "Quên mật khẩu?", "忘记密码？", "Забыли пароль?", "ลืมรหัสผ่าน?", "¿Olvidaste la contraseña?", "Şifrəni unutmusan?", "Nakalimutan ang password?", "Esqueceu a senha?", "비밀번호를 잊으셨나요?", "Şifremi unuttum" } },

            // ---- Field labels (uppercase on screen) ----
            { "f.username", new string[]{ "USERNAME", "ПОТРЕБИТЕЛ", "TÊN ĐĂNG NHẬP", "账号", "ЛОГИН", "ชื่อผู้ใช้", "USUARIO", "İSTİFADƏÇİ", "USERNAME", "USUÁRIO", "아이디", "KULLANICI ADI" } },
            { "f.password", new string[]{ "PASSWORD", "ПАРОЛА", "MẬT KHẨU", "密码", "ПАРОЛЬ", "รหัสผ่าน", "CONTRASEÑA", "ŞİFRƏ", "PASSWORD", "SENHA", "비밀번호", "ŞİFRE" } },
            { "f.newpassword", new string[]{ "NEW PASSWORD", "НОВА ПАРОЛА", "MẬT KHẨU MỚI", "新密码", "НОВЫЙ ПАРОЛЬ", "รหัสผ่านใหม่", "NUEVA CONTRASEÑA", "YENİ ŞİFRƏ", "BAGONG PASSWORD", "NOVA SENHA", "새 비밀번호", "YENİ ŞİFRE" } },
            { "f.repassword", new string[]{ "REPEAT PASSWORD", "ПОВТОРИ ПАРОЛАТА", "NHẬP LẠI MẬT KHẨU", "确认密码", "ПОВТОРИТЕ ПАРОЛЬ", "ยืนยันรหัสผ่าน", "REPITE LA CONTRASEÑA", "ŞİFRƏNİ TƏKRARLA", "ULITIN ANG PASSWORD", "REPITA A SENHA", "비밀번호 확인", "ŞİFREYİ TEKRARLA" } },
            { "f.email", new string[]{ "EMAIL", "ИМЕЙЛ", "EMAIL", "邮箱", "ПОЧТА", "อีเมล", "CORREO", "E-POÇT", "EMAIL", "E-MAIL", "이메일", "E-POSTA" } },
            { "f.code", new string[]{ "CODE FROM THE EMAIL", "КОД ОТ ИМЕЙЛА", "MÃ TRONG EMAIL", "邮件中的验证码", "КОД ИЗ ПИСЬМА", "รหัสจากอีเมล", "CÓDIGO DEL CORREO", "E-POÇTDAKI KOD", "CODE MULA SA EMAIL", "CÓDIGO DO E-MAIL", "이메일의 코드", "E-POSTADAKİ KOD" } },

            // ---- Buttons ----
            { "b.send", new string[]{ "SEND CODE", "ИЗПРАТИ КОД", "GỬI MÃ", "发送验证码", "ОТПРАВИТЬ КОД", "ส่งรหัส", "ENVIAR CÓDIGO", "KOD GÖNDƏR", "IPADALA ANG CODE", "ENVIAR CÓDIGO", "코드 보내기", "KOD GÖNDER" } },
            { "b.create", new string[]{ "CREATE ACCOUNT", "СЪЗДАЙ АКАУНТ", "TẠO TÀI KHOẢN", "创建账号", "СОЗДАТЬ АККАУНТ", "สร้างบัญชี", "CREAR CUENTA", "HESAB YARAT", "GUMAWA NG ACCOUNT", "CRIAR CONTA", "계정 만들기", "HESAP OLUŞTUR" } },
            { "b.change", new string[]{ "CHANGE PASSWORD", "СМЕНИ ПАРОЛАТА", "ĐỔI MẬT KHẨU", "修改密码", "СМЕНИТЬ ПАРОЛЬ", "เปลี่ยนรหัสผ่าน", "CAMBIAR CONTRASEÑA", "ŞİFRƏNİ DƏYİŞ", "PALITAN ANG PASSWORD", "ALTERAR SENHA", "비밀번호 변경", "ŞİFREYİ DEĞİŞTİR" } },
            { "b.wait", new string[]{ "PLEASE WAIT…", "ИЗЧАКАЙ…", "VUI LÒNG ĐỢI…", "请稍候…", "ПОДОЖДИТЕ…", "กรุณารอ…", "ESPERA…", "GÖZLƏYİN…", "SANDALI LANG…", "AGUARDE…", "잠시만요…", "LÜTFEN BEKLEYİN…" } },
            { "b.back", new string[]{ "Back", "Назад", "Quay lại", "返回", "Назад", "ย้อนกลับ", "Atrás", "Geri", "Bumalik", "Voltar", "뒤로", "Geri" } },
            { "b.cancel", new string[]{ "Cancel", "Отказ", "Hủy", "取消", "Отмена", "ยกเลิก", "Cancelar", "Ləğv et", "Kanselahin", "Cancelar", "취소", "İptal" } },

            // ---- Status lines ----
            { "sent", new string[]{ "Code sent to {0}. It is valid {1} minutes.", "Кодът е изпратен на {0}. Важи {1} минути.", "Đã gửi mã tới {0}. Mã có hiệu lực {1} phút.", "验证码已发送至 {0}，{1} 分钟内有效。", "Код отправлен на {0}. Действует {1} минут.", "ส่งรหัสไปที่ {0} แล้ว ใช้ได้ {1} นาที", "Código enviado a {0}. Válido durante {1} minutos.", "Kod {0} ünvanına göndərildi. {1} dəqiqə etibarlıdır.", "Naipadala ang code sa {0}. Valid ito ng {1} minuto.", "Código enviado para {0}. Válido por {1} minutos.", "{0}(으)로 코드를 보냈습니다. {1}분 동안 유효합니다.", "Kod {0} adresine gönderildi. {1} dakika geçerli." } },
            { "sent.reset", new string[]{ "If the account and the email match, a code was sent to {0} (valid {1} min).", "Ако акаунтът и имейлът съвпадат, на {0} е изпратен код (важи {1} мин.).", "Nếu tài khoản và email khớp, mã đã được gửi tới {0} (hiệu lực {1} phút).", "如果账号与邮箱匹配，验证码已发送至 {0}（{1} 分钟内有效）。", "Если аккаунт и почта совпадают, на {0} отправлен код (действует {1} мин.).", "หากบัญชีและอีเมลตรงกัน รหัสถูกส่งไปที่ {0} แล้ว (ใช้ได้ {1} นาที)", "Si la cuenta y el correo coinciden, se envió un código a {0} (válido {1} min).", "Hesab və e-poçt uyğundursa, {0} ünvanına kod göndərildi ({1} dəq. etibarlı).", "Kung tugma ang account at email, may code na ipinadala sa {0} (valid {1} min).", "Se a conta e o e-mail coincidirem, um código foi enviado para {0} (válido {1} min).", "계정과 이메일이 일치하면 {0}(으)로 코드를 보냈습니다({1}분 유효).", "Hesap ve e-posta eşleşiyorsa {0} adresine kod gönderildi ({1} dk geçerli)." } },
            { "done.register", new string[]{ "Account created! You can sign in now.", "Акаунтът е създаден! Вече можеш да влезеш.", "Đã tạo tài khoản! Bạn có thể đăng nhập.", "账号已创建！现在可以登录了。", "Аккаунт создан! Теперь можно войти.", "สร้างบัญชีแล้ว! เข้าสู่ระบบได้เลย", "¡Cuenta creada! Ya puedes entrar.", "Hesab yaradıldı! İndi daxil ola bilərsiniz.", "Nagawa na ang account! Puwede ka nang mag-sign in.", "Conta criada! Agora você pode entrar.", "계정이 생성되었습니다! 이제 로그인할 수 있습니다.", "Hesap oluşturuldu! Artık giriş yapabilirsiniz." } },
            { "done.reset", new string[]{ "Password changed! You can sign in now.", "Паролата е сменена! Вече можеш да влезеш.", "Đã đổi mật khẩu! Bạn có thể đăng nhập.", "密码已修改！现在可以登录了。", "Пароль изменён! Теперь можно войти.", "เปลี่ยนรหัสผ่านแล้ว! เข้าสู่ระบบได้เลย", "¡Contraseña cambiada! Ya puedes entrar.", "Şifrə dəyişdirildi! İndi daxil ola bilərsiniz.", "Napalitan na ang password! Puwede ka nang mag-sign in.", "Senha alterada! Agora você pode entrar.", "비밀번호가 변경되었습니다! 이제 로그인할 수 있습니다.", "Şifre değiştirildi! Artık giriş yapabilirsiniz." } },

            // ---- Errors / validation (client side) ----
            { "e.user", new string[]{ "Username: 4-10 letters or digits.", "Име: 4-10 букви или цифри (латиница).", "Tên: 4-10 chữ cái hoặc chữ số.", "账号：4-10 位字母或数字。", "Логин: 4-10 латинских букв или цифр.", "ชื่อผู้ใช้: ตัวอักษรหรือตัวเลข 4-10 ตัว", "Usuario: 4-10 letras o números.", "Ad: 4-10 hərf və ya rəqəm.", "Username: 4-10 letra o numero.", "Usuário: 4-10 letras ou números.", "아이디: 영문/숫자 4-10자.", "Kullanıcı adı: 4-10 harf veya rakam." } },
            { "e.pass", new string[]{ "Password: 4-20 letters or digits.", "Парола: 4-20 букви или цифри (латиница).", "Mật khẩu: 4-20 chữ cái hoặc chữ số.", "密码：4-20 位字母或数字。", "Пароль: 4-20 латинских букв или цифр.", "รหัสผ่าน: ตัวอักษรหรือตัวเลข 4-20 ตัว", "Contraseña: 4-20 letras o números.", "Şifrə: 4-20 hərf və ya rəqəm.", "Password: 4-20 letra o numero.", "Senha: 4-20 letras ou números.", "비밀번호: 영문/숫자 4-20자.", "Şifre: 4-20 harf veya rakam." } },
            { "e.repass", new string[]{ "The two passwords are not the same.", "Двете пароли не съвпадат.", "Hai mật khẩu không khớp.", "两次输入的密码不一致。", "Пароли не совпадают.", "รหัสผ่านทั้งสองไม่ตรงกัน", "Las contraseñas no coinciden.", "Şifrələr eyni deyil.", "Hindi magkapareho ang dalawang password.", "As senhas não coincidem.", "두 비밀번호가 일치하지 않습니다.", "Şifreler aynı değil." } },
            { "e.email", new string[]{ "Please enter a valid email.", "Въведи истински имейл адрес.", "Vui lòng nhập email hợp lệ.", "请输入有效的邮箱。", "Введите правильный адрес почты.", "กรุณากรอกอีเมลที่ถูกต้อง", "Escribe un correo válido.", "Düzgün e-poçt daxil edin.", "Maglagay ng tamang email.", "Digite um e-mail válido.", "올바른 이메일을 입력하세요.", "Geçerli bir e-posta girin." } },
            { "e.code", new string[]{ "Enter the 7-character code from the email.", "Въведи 7-знаковия код от имейла.", "Nhập mã 7 ký tự trong email.", "请输入邮件中的 7 位验证码。", "Введите 7-значный код из письма.", "กรอกรหัส 7 ตัวจากอีเมล", "Escribe el código de 7 caracteres del correo.", "E-poçtdakı 7 simvollu kodu daxil edin.", "Ilagay ang 7 na character na code mula sa email.", "Digite o código de 7 caracteres do e-mail.", "이메일에 있는 7자리 코드를 입력하세요.", "E-postadaki 7 karakterli kodu girin." } },
            { "e.offline", new string[]{ "Cannot reach the server. Check your internet.", "Няма връзка със сървъра. Провери интернета.", "Không kết nối được máy chủ. Kiểm tra internet.", "无法连接服务器，请检查网络。", "Нет связи с сервером. Проверьте интернет.", "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ ตรวจสอบอินเทอร์เน็ต", "No se puede conectar al servidor. Revisa tu internet.", "Serverə qoşulmaq olmur. İnterneti yoxlayın.", "Hindi maabot ang server. Suriin ang internet.", "Sem conexão com o servidor. Verifique a internet.", "서버에 연결할 수 없습니다. 인터넷을 확인하세요.", "Sunucuya ulaşılamıyor. İnternetinizi kontrol edin." } },

            // ---- "Your accounts here" panel ----
            { "mine", new string[]{ "Your accounts on this computer:", "Твоите акаунти на този компютър:", "Tài khoản của bạn trên máy này:", "你在这台电脑上的账号：", "Ваши аккаунты на этом компьютере:", "บัญชีของคุณบนคอมพิวเตอร์เครื่องนี้:", "Tus cuentas en este ordenador:", "Bu kompüterdəki hesablarınız:", "Ang mga account mo sa computer na ito:", "Suas contas neste computador:", "이 컴퓨터의 내 계정:", "Bu bilgisayardaki hesapların:" } },
            { "mine.hint", new string[]{ "Forgot the password? \"Restore\" sends a code to that email.", "Забравил си паролата? „Възстанови“ праща код на този имейл.", "Quên mật khẩu? \"Khôi phục\" sẽ gửi mã tới email đó.", "忘记密码？点“找回”会向该邮箱发送验证码。", "Забыли пароль? «Восстановить» отправит код на эту почту.", "ลืมรหัสผ่าน? กด \"กู้คืน\" เพื่อส่งรหัสไปที่อีเมลนั้น", "¿Olvidaste la contraseña? \"Recuperar\" envía un código a ese correo.", "Şifrəni unutmusan? \"Bərpa et\" həmin e-poçta kod göndərir.", "Nakalimutan ang password? Ang \"I-recover\" ay magpapadala ng code sa email na iyon.", "Esqueceu a senha? \"Recuperar\" envia um código para esse e-mail.", "비밀번호를 잊으셨나요? '복구'를 누르면 그 이메일로 코드를 보냅니다.", "Şifreni mi unuttun? \"Kurtar\" o e-postaya bir kod gönderir." } },

            // ---- Recover flow ----
            { "sending", new string[]{ "Sending the code to {0}…", "Изпращаме код на {0}…", "Đang gửi mã tới {0}…", "正在向 {0} 发送验证码…", "Отправляем код на {0}…", "กำลังส่งรหัสไปที่ {0}…", "Enviando el código a {0}…", "Kod {0} ünvanına göndərilir…", "Ipinapadala ang code sa {0}…", "Enviando o código para {0}…", "{0}(으)로 코드를 보내는 중…", "Kod {0} adresine gönderiliyor…" } },
            { "restore", new string[]{ "Restore", "Възстанови", "Khôi phục", "找回", "Восстановить", "กู้คืน", "Recuperar", "Bərpa et", "I-recover", "Recuperar", "복구", "Kurtar" } },
            { "have", new string[]{ "I already have a code", "Вече имам код", "Tôi đã có mã", "我已有验证码", "У меня уже есть код", "ฉันมีรหัสแล้ว", "Ya tengo un código", "Artıq kodum var", "May code na ako", "Já tenho um código", "이미 코드가 있어요", "Zaten kodum var" } },
            { "pend", new string[]{ "Enter the code from the email for {0}", "Въведи кода от имейла за {0}", "Nhập mã trong email cho {0}", "输入 {0} 的邮件验证码", "Введите код из письма для {0}", "ใส่รหัสจากอีเมลสำหรับ {0}", "Introduce el código del correo para {0}", "{0} üçün e-poçtdakı kodu daxil edin", "Ilagay ang code mula sa email para sa {0}", "Digite o código do e-mail para {0}", "{0}의 이메일 코드 입력", "{0} için e-postadaki kodu gir" } },
            { "already", new string[]{ "A code was already sent - check your email (also Spam) and enter it here.", "Вече ти изпратихме код - провери имейла си (и папка Спам) и го въведи тук.", "Mã đã được gửi - hãy kiểm tra email (cả thư Spam) và nhập vào đây.", "验证码已发送 - 请查看邮箱（包括垃圾邮件）并在此输入。", "Код уже отправлен - проверьте почту (и папку Спам) и введите его здесь.", "ส่งรหัสไปแล้ว - ตรวจสอบอีเมล (รวมถึงสแปม) แล้วใส่ที่นี่", "Ya se envió un código: revisa tu correo (también Spam) e introdúcelo aquí.", "Kod artıq göndərilib - e-poçtunuzu (Spam daxil) yoxlayın və bura daxil edin.", "Naipadala na ang code - tingnan ang email (pati Spam) at ilagay dito.", "Um código já foi enviado - veja seu e-mail (também Spam) e digite aqui.", "코드가 이미 전송되었습니다. 이메일(스팸함 포함)을 확인하고 여기에 입력하세요.", "Kod zaten gönderildi - e-postanı (Spam dahil) kontrol et ve buraya gir." } },

            // ---- Server reply codes (r9 has {0}) ----
            { "r1", new string[]{ "This account name is already taken.", "Това име на акаунт вече е заето.", "Tên tài khoản này đã có người dùng.", "该账号名已被使用。", "Это имя аккаунта уже занято.", "ชื่อบัญชีนี้ถูกใช้แล้ว", "Ese nombre de cuenta ya está en uso.", "Bu hesab adı artıq tutulub.", "May gumagamit na ng pangalang ito.", "Esse nome de conta já está em uso.", "이미 사용 중인 계정 이름입니다.", "Bu hesap adı zaten alınmış." } },
            { "r2", new string[]{ "Please check the fields and try again.", "Провери полетата и опитай отново.", "Kiểm tra lại các ô và thử lại.", "请检查填写内容后重试。", "Проверьте поля и попробуйте снова.", "ตรวจสอบช่องข้อมูลแล้วลองใหม่", "Revisa los campos e inténtalo de nuevo.", "Sahələri yoxlayıb yenidən cəhd edin.", "Suriin ang mga field at subukan muli.", "Verifique os campos e tente novamente.", "입력란을 확인하고 다시 시도하세요.", "Alanları kontrol edip tekrar deneyin." } },
            { "r3", new string[]{ "Not available right now. Try again later.", "В момента не е достъпно. Опитай по-късно.", "Hiện không khả dụng. Hãy thử lại sau.", "当前不可用，请稍后再试。", "Сейчас недоступно. Попробуйте позже.", "ใช้งานไม่ได้ในขณะนี้ ลองใหม่ภายหลัง", "No disponible ahora. Inténtalo más tarde.", "Hazırda mümkün deyil. Sonra cəhd edin.", "Hindi available ngayon. Subukan mamaya.", "Indisponível no momento. Tente mais tarde.", "지금은 사용할 수 없습니다. 나중에 다시 시도하세요.", "Şu anda kullanılamıyor. Daha sonra deneyin." } },
            { "r4", new string[]{ "This email already has an account.", "С този имейл вече има акаунт.", "Email này đã có tài khoản.", "该邮箱已注册账号。", "На эту почту уже есть аккаунт.", "อีเมลนี้มีบัญชีอยู่แล้ว", "Ese correo ya tiene una cuenta.", "Bu e-poçtla artıq hesab var.", "May account na ang email na ito.", "Esse e-mail já tem uma conta.", "이 이메일로 이미 계정이 있습니다.", "Bu e-posta ile zaten bir hesap var." } },
            { "r5", new string[]{ "Too many attempts from your network. Try again later.", "Твърде много опити от твоята мрежа. Опитай по-късно.", "Quá nhiều lần thử từ mạng của bạn. Hãy thử lại sau.", "你的网络尝试次数过多，请稍后再试。", "Слишком много попыток из вашей сети. Попробуйте позже.", "มีการลองจากเครือข่ายของคุณมากเกินไป ลองใหม่ภายหลัง", "Demasiados intentos desde tu red. Inténtalo más tarde.", "Şəbəkənizdən çox cəhd edilib. Sonra cəhd edin.", "Sobrang dami ng subok mula sa iyong network. Subukan mamaya.", "Muitas tentativas da sua rede. Tente mais tarde.", "네트워크에서 시도가 너무 많습니다. 나중에 다시 시도하세요.", "Ağınızdan çok fazla deneme yapıldı. Daha sonra deneyin." } },
            { "r6", new string[]{ "Wait a minute before asking for a new code.", "Изчакай минута, преди да поискаш нов код.", "Hãy đợi một phút trước khi yêu cầu mã mới.", "请等待一分钟后再申请新验证码。", "Подождите минуту перед запросом нового кода.", "รอสักครู่ก่อนขอรหัสใหม่", "Espera un minuto antes de pedir otro código.", "Yeni kod istəməzdən əvvəl bir dəqiqə gözləyin.", "Maghintay ng isang minuto bago humingi ng bagong code.", "Aguarde um minuto antes de pedir outro código.", "새 코드를 요청하기 전에 1분만 기다려 주세요.", "Yeni kod istemeden önce bir dakika bekleyin." } },
            { "r7", new string[]{ "The email could not be sent. Check the address.", "Имейлът не можа да се изпрати. Провери адреса.", "Không gửi được email. Hãy kiểm tra địa chỉ.", "邮件发送失败，请检查邮箱地址。", "Не удалось отправить письмо. Проверьте адрес.", "ส่งอีเมลไม่ได้ ตรวจสอบที่อยู่อีเมล", "No se pudo enviar el correo. Revisa la dirección.", "E-poçt göndərilə bilmədi. Ünvanı yoxlayın.", "Hindi naipadala ang email. Suriin ang address.", "Não foi possível enviar o e-mail. Verifique o endereço.", "이메일을 보낼 수 없습니다. 주소를 확인하세요.", "E-posta gönderilemedi. Adresi kontrol edin." } },
            { "r8", new string[]{ "This device has reached its account limit.", "Това устройство вече има максималния брой акаунти.", "Thiết bị này đã đạt giới hạn tài khoản.", "此设备的账号数量已达上限。", "На этом устройстве уже максимум аккаунтов.", "อุปกรณ์นี้มีบัญชีครบจำนวนแล้ว", "Este dispositivo ya alcanzó el límite de cuentas.", "Bu cihaz hesab limitinə çatıb.", "Naabot na ng device na ito ang limit ng account.", "Este dispositivo atingiu o limite de contas.", "이 기기는 계정 생성 한도에 도달했습니다.", "Bu cihaz hesap sınırına ulaştı." } },
            { "r9", new string[]{ "Wrong code. Tries left: {0}", "Грешен код. Оставащи опити: {0}", "Mã sai. Còn lại {0} lần thử", "验证码错误。剩余次数：{0}", "Неверный код. Осталось попыток: {0}", "รหัสไม่ถูกต้อง เหลือโอกาส {0} ครั้ง", "Código incorrecto. Intentos restantes: {0}", "Kod səhvdir. Qalan cəhd: {0}", "Maling code. Natitirang subok: {0}", "Código incorreto. Tentativas restantes: {0}", "코드가 틀렸습니다. 남은 시도: {0}", "Kod yanlış. Kalan deneme: {0}" } },
            { "r10", new string[]{ "The code has expired. Ask for a new one.", "Кодът е изтекъл. Поискай нов.", "Mã đã hết hạn. Hãy yêu cầu mã mới.", "验证码已过期，请重新获取。", "Срок действия кода истёк. Запросите новый.", "รหัสหมดอายุแล้ว ขอรหัสใหม่", "El código caducó. Pide uno nuevo.", "Kodun vaxtı bitib. Yenisini istəyin.", "Expired na ang code. Humingi ng bago.", "O código expirou. Peça um novo.", "코드가 만료되었습니다. 새 코드를 요청하세요.", "Kodun süresi doldu. Yeni bir kod isteyin." } },
            { "r11", new string[]{ "Too many wrong tries. Ask for a new code.", "Твърде много грешни опити. Поискай нов код.", "Sai quá nhiều lần. Hãy yêu cầu mã mới.", "错误次数过多，请重新获取验证码。", "Слишком много неверных попыток. Запросите новый код.", "ใส่ผิดหลายครั้งเกินไป ขอรหัสใหม่", "Demasiados intentos fallidos. Pide un código nuevo.", "Çox səhv cəhd. Yeni kod istəyin.", "Sobrang daming maling subok. Humingi ng bagong code.", "Muitas tentativas erradas. Peça um novo código.", "틀린 횟수가 너무 많습니다. 새 코드를 요청하세요.", "Çok fazla yanlış deneme. Yeni kod isteyin." } },
            { "r12", new string[]{ "Temporary email addresses are not accepted. Use your real email.", "Временни имейл адреси не се приемат. Използвай истинския си имейл.", "Không chấp nhận email tạm thời. Hãy dùng email thật của bạn.", "不接受临时邮箱，请使用你的真实邮箱。", "Временные почтовые адреса не принимаются. Укажите настоящую почту.", "ไม่รับอีเมลชั่วคราว กรุณาใช้อีเมลจริงของคุณ", "No se aceptan correos temporales. Usa tu correo real.", "Müvəqqəti e-poçt ünvanları qəbul edilmir. Əsl e-poçtunuzu istifadə edin.", "Hindi tinatanggap ang pansamantalang email. Gamitin ang tunay mong email.", "E-mails temporários não são aceitos. Use seu e-mail real.", "임시 이메일 주소는 사용할 수 없습니다. 실제 이메일을 사용하세요.", "Geçici e-posta adresleri kabul edilmez. Gerçek e-postanızı kullanın." } },
        };
    }
}

using Xunit;

namespace MirageVoces.Tests;

public class PreguntasTests
{
    private static Intent Detect(string raw) => Preguntas.Detect(raw, Preguntas.Normalize(raw), w => w == "mati" || w == "lucia");

    [Theory]
    [InlineData("¿Dónde estás, Mati?", "Donde")]
    [InlineData("Lucía me oyes", "Oir")]
    [InlineData("¿Estás bien?", "Estado")]
    [InlineData("¿Vienes o qué?", "Venir")]
    [InlineData("¿Hay alguien?", "Presencia")]
    [InlineData("alguien ahí", "Presencia")]
    [InlineData("Mati contesta", "Contesta")]
    [InlineData("Mati, eh, oye", "Llamada")]
    [InlineData("buenas chicos", "Saludo")]
    [InlineData("hola", "Saludo")]
    [InlineData("Mati coge la linterna", "None")]
    [InlineData("todo bien porque al final hemos sacado la chatarra de la nave y ya esta", "None")]
    public void DetectaLaIntencion(string raw, string expected) => Assert.Equal(expected, Detect(raw).ToString());

    [Fact]
    public void ReglasDeVoz()
    {
        Assert.Equal("que venga el nandu", Preguntas.Normalize("¡Que  VENGA el ñandú!"));
        Assert.True(Preguntas.IsSummon("ke benga el braken", "que venga el", "bracken"));
        Assert.True(Preguntas.IsSummon("oye que venga ya el bracken", "que venga el", "bracken"));
        Assert.False(Preguntas.IsSummon("el bracken", "que venga el", "bracken"));
        Assert.False(Preguntas.IsSummon("que venga el tio ese del bracken", "que venga el", "bracken"));
        Assert.True(Preguntas.IsTestPhrase("activar prueba de voces"));
        Assert.True(Preguntas.IsTestPhrase("aktivar pruebas de boces ya"));
        Assert.False(Preguntas.IsTestPhrase("activar voces"));
        Assert.False(Preguntas.IsTestPhrase("activar prueba de voces y luego vamos"));
        Assert.True(Preguntas.SoundsLike("viene el braquen", "bracken"));
        Assert.False(Preguntas.SoundsLike("viene el bicho", "bracken"));
        Assert.False(Preguntas.SoundsLike("el", "el"));
    }
}
